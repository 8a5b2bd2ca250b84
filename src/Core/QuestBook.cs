/*
 * Holds quest definitions and one player's progress, and allows at most one accepted quest at a
 * time. The constructor repairs loaded progress: null sets become empty, counters are merged
 * case-insensitively, and only one accepted quest survives. Kill and gather progress is stored as
 * "questID:prefab" counters. Credit raises them for the active quest, Ready checks every
 * objective, and Complete moves the quest to the completed set. Accept starts an attempt with a
 * fresh GUID, and Abandon clears it.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace GearAndStorage.Core
{
    public sealed class QuestList { public List<QuestDefinition> Quests = new(); }
    public sealed class QuestDefinition
    {
        public string ID, Title, Goal, PreReqID, SourceFile;
        public List<QuestObjective> KillReqs = new(), GatherReqs = new();
        public List<QuestReward> RewardItems = new();
        public List<QuestSkill> SkillRewards = new();
    }
    public sealed class QuestObjective { public string Prefab; public int Amount; }
    public sealed class QuestReward { public string Prefab; public int Amount = 1; }
    public sealed class QuestSkill { public string Skill; public float Amount; }
    public sealed class QuestProgress
    {
        /// <summary>
        /// Holds a new GUID on each accept and is null when nothing is accepted. The constructor
        /// keeps a stored value for a restored quest.
        /// </summary>
        public string ActiveAttemptID;
        public HashSet<string> CompletedQuestIDs = new(), AcceptedQuestIDs = new(), TrackedQuestIDs = new();
        public Dictionary<string,int> KillCounts = new(), GatherCounts = new();
    }
    public sealed class QuestBook
    {
        public readonly QuestProgress Progress; public readonly List<QuestDefinition> Definitions;
        public QuestBook(IEnumerable<QuestDefinition> definitions, QuestProgress progress)
        {
            Definitions = definitions.ToList();
            Progress = progress ?? new QuestProgress();
            Progress.CompletedQuestIDs ??= new(); Progress.AcceptedQuestIDs ??= new(); Progress.TrackedQuestIDs ??= new();
            Progress.KillCounts = NormalizeCounts(Progress.KillCounts); Progress.GatherCounts = NormalizeCounts(Progress.GatherCounts);
            // Keeps one accepted, uncompleted ID, preferring tracked ones and then ordinal order.
            // For example, accepted {b, a} with only b tracked keeps b.
            var adopt = Progress.AcceptedQuestIDs.Where(id => !string.IsNullOrWhiteSpace(id) && !Progress.CompletedQuestIDs.Contains(id)).OrderByDescending(id => Progress.TrackedQuestIDs.Contains(id)).ThenBy(id => id, StringComparer.Ordinal).FirstOrDefault();
            Progress.AcceptedQuestIDs.Clear(); Progress.TrackedQuestIDs.Clear();
            if (adopt != null)
            {
                Progress.AcceptedQuestIDs.Add(adopt); Progress.TrackedQuestIDs.Add(adopt);
                // A restored quest keeps its saved attempt ID; a new one is generated only if none
                // was stored.
                if (string.IsNullOrEmpty(Progress.ActiveAttemptID)) Progress.ActiveAttemptID = Guid.NewGuid().ToString("N");
            }
            else Progress.ActiveAttemptID = null;
        }
        /// <summary>
        /// Merges keys that differ only by case under the first-seen key, keeping the largest value
        /// and clamping negatives to 0. For example, {Q:Wood=3, q:wood=7} becomes one entry with 7.
        /// </summary>
        private static Dictionary<string,int> NormalizeCounts(Dictionary<string,int> counts) => (counts ?? new()).GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => Math.Max(0, g.Max(p => p.Value)), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The first definition, in list order, whose ID is accepted. It is null if nothing is
        /// accepted or the accepted ID has no definition.
        /// </summary>
        public QuestDefinition Active => Definitions.FirstOrDefault(q => Progress.AcceptedQuestIDs.Contains(q.ID));
        /// <summary>
        /// A quest is available when it is not completed and its prerequisite, if it has one, is
        /// completed.
        /// </summary>
        public bool Available(QuestDefinition q) => !Progress.CompletedQuestIDs.Contains(q.ID) && (string.IsNullOrEmpty(q.PreReqID) || Progress.CompletedQuestIDs.Contains(q.PreReqID));
        public bool Accept(string id)
        {
            // Fails when the ID is unknown, another quest is already accepted, or the quest is
            // unavailable.
            var q = Definitions.FirstOrDefault(x=>x.ID==id); if(q==null || Progress.AcceptedQuestIDs.Count!=0 || !Available(q))return false;
            Progress.AcceptedQuestIDs.Add(id); Progress.TrackedQuestIDs.Add(id); Progress.ActiveAttemptID = Guid.NewGuid().ToString("N"); return true;
        }
        public void Abandon()
        {
            foreach (var id in Progress.AcceptedQuestIDs)
            {
                // ToArray snapshots the matching keys so removal does not alter the dictionary
                // during enumeration. The dropped counters mean a later accept starts from zero.
                foreach (var key in Progress.KillCounts.Keys.Where(k => k.StartsWith(id + ":", StringComparison.Ordinal)).ToArray()) Progress.KillCounts.Remove(key);
                foreach (var key in Progress.GatherCounts.Keys.Where(k => k.StartsWith(id + ":", StringComparison.Ordinal)).ToArray()) Progress.GatherCounts.Remove(key);
            }
            Progress.AcceptedQuestIDs.Clear(); Progress.TrackedQuestIDs.Clear(); Progress.ActiveAttemptID = null;
        }
        /// <summary>
        /// Clamped to 0..Amount, so stored overshoot or negative values never count beyond the
        /// objective.
        /// </summary>
        public int Count(QuestDefinition q, QuestObjective objective, bool kill) { var dict = kill ? Progress.KillCounts : Progress.GatherCounts; return dict.TryGetValue(q.ID + ":" + objective.Prefab, out int n) ? Math.Max(0,Math.Min(objective.Amount,n)) : 0; }
        public bool Credit(string prefab, int amount, bool kill)
        {
            var q = Active; if (q == null || amount <= 0) return false;
            // Only the first objective whose prefab matches case-insensitively is credited.
            var o = (kill ? q.KillReqs : q.GatherReqs).FirstOrDefault(x=>string.Equals(x.Prefab,prefab,StringComparison.OrdinalIgnoreCase)); if(o == null)return false;
            // Widening to long keeps old+amount from overflowing. For example, Amount 10, old 8
            // and amount 5 store 10. The method returns true only when the stored count changed.
            var dict = kill ? Progress.KillCounts : Progress.GatherCounts; int old = Count(q,o,kill); int now = (int)Math.Min(o.Amount,(long)old+amount);
            dict[q.ID+":"+o.Prefab] = now; return now != old;
        }
        public bool Ready => Active != null && Active.KillReqs.All(o => Count(Active,o,true) >= o.Amount) && Active.GatherReqs.All(o => Count(Active,o,false) >= o.Amount);
        /// <summary>
        /// Counters are left in place on completion; only Abandon removes them.
        /// </summary>
        public bool Complete() { if(!Ready)return false; Progress.CompletedQuestIDs.Add(Active.ID); Progress.AcceptedQuestIDs.Clear(); Progress.TrackedQuestIDs.Clear(); Progress.ActiveAttemptID=null; return true; }
    }
}
