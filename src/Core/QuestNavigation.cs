/*
 * Groups quests into lines for the journal. Build links each quest to its prerequisite with
 * union-find, then orders each connected group so prerequisites come first, keeping list order
 * otherwise. ForJournal then regroups quests by the file they were loaded from. Quests without a
 * source file fall back to their Build line, and each group is named from its file name.
 */
using System.Collections.Generic; using System.Linq;
namespace GearAndStorage.Core
{
    internal sealed class QuestLine { internal string ID, Title; internal List<QuestDefinition> Quests; }

    internal static class QuestNavigation
    {
        /// <summary>
        /// Grouping follows Build's order, so a line split across files keeps each file's quests in
        /// prerequisite order. A group's title comes from its first quest.
        /// </summary>
        internal static List<QuestLine> ForJournal(IReadOnlyList<QuestDefinition> quests) => Build(quests).SelectMany(line => line.Quests.Select(q => new
        {
            Quest = q,
            Key = string.IsNullOrEmpty(q.SourceFile) ? "line:" + line.ID : "file:" + q.SourceFile,
            Title = string.IsNullOrEmpty(q.SourceFile) ? line.Title : FileTitle(q.SourceFile)
        })).GroupBy(x => x.Key, System.StringComparer.Ordinal)
          .Select(group => new QuestLine { ID = group.Key, Title = group.First().Title, Quests = group.Select(x => x.Quest).ToList() }).ToList();

        private static string FileTitle(string source)
        {
            // Strips a quest_ or quests_ prefix, then a one-character segment followed by an
            // underscore. For example, quest_1_meadows becomes meadows.
            string name = source.StartsWith("quest_", System.StringComparison.OrdinalIgnoreCase) ? source.Substring(6)
                : source.StartsWith("quests_", System.StringComparison.OrdinalIgnoreCase) ? source.Substring(7) : source;
            if (name.IndexOf('_') == 1) name = name.Substring(2);
            switch (name.ToLowerInvariant())
            {
                case "example": return GaS.L.T("Example quest");
                case "tutorial_cz": return GaS.L.T("Začátky");
                case "default": return GaS.L.T("Další výpravy");
                case "meadows": return GaS.L.T("Louky");
                case "blackforest": return GaS.L.T("Černý les");
                case "swamp": return GaS.L.T("Bažiny");
                case "mountain": return GaS.L.T("Hory");
                case "plains": return GaS.L.T("Pláně");
                case "mistlands": return GaS.L.T("Mlžné země");
                case "ashlands": return GaS.L.T("Popelavé země");
                case "deepnorth": return GaS.L.T("Hluboký sever");
                // Unknown names are shown untranslated, with underscores turned into spaces.
                default: return name.Replace('_', ' ');
            }
        }

        internal static List<QuestLine> Build(IReadOnlyList<QuestDefinition> quests)
        {
            var indexById = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Duplicate IDs map to the last occurrence.
            for (int i = 0; i < quests.Count; i++) indexById[quests[i].ID] = i;
            var parents = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, quests.Count));
            // A prerequisite missing from the list is ignored, so that quest stays a root of its
            // own group.
            for (int i = 0; i < quests.Count; i++) if (!string.IsNullOrEmpty(quests[i].PreReqID) && indexById.TryGetValue(quests[i].PreReqID, out int p)) parents[Find(i)] = Find(p);
            // Path halving keeps later finds short; as a local function, Find is callable above
            // its declaration.
            int Find(int i) { while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; } return i; }
            var lines = new List<QuestLine>();
            // Groups are ordered by the position of their earliest quest.
            foreach (var set in System.Linq.Enumerable.Range(0, quests.Count).GroupBy(Find).OrderBy(g => g.Min()))
            {
                var members = set.ToArray();
                // Kahn with a position-ordered ready set: topological by prerequisite, written order among the
                // unconstrained.
                var dependents = members.ToDictionary(i => i, _ => new List<int>()); var degree = members.ToDictionary(i => i, _ => 0);
                foreach (int i in members) if (!string.IsNullOrEmpty(quests[i].PreReqID) && indexById.TryGetValue(quests[i].PreReqID, out int p)) { degree[i]++; dependents[p].Add(i); }
                var ready = new System.Collections.Generic.SortedSet<int>(members.Where(i => degree[i] == 0));
                var order = new List<int>();
                while (ready.Count > 0) { int next = ready.Min; ready.Remove(next); order.Add(next); foreach (int d in dependents[next]) if (--degree[d] == 0) ready.Add(d); }
                // Quests in a prerequisite cycle never reach degree 0, so they are appended in
                // written order after the sorted ones.
                var visited = new HashSet<int>(order); order.AddRange(members.Where(i => !visited.Contains(i)));
                // The line takes its ID and title from the first quest in the sorted order.
                var first = quests[order[0]]; lines.Add(new QuestLine{ID=first.ID,Title=QuestDisplay.Title(first),Quests=order.Select(i=>quests[i]).ToList()});
            }
            return lines;
        }
    }
}
