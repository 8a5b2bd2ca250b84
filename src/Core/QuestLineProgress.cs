/*
 * Splits a quest line into pending and completed quests, keeping line order, and supports
 * searching and paging the pending list.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace GearAndStorage.Core
{
    internal sealed class QuestLineProgress
    {
        internal const int PageSize = 8;
        internal readonly List<QuestDefinition> Pending = new(), Completed = new();
        internal QuestLineProgress(QuestLine line, QuestProgress progress)
        {
            if (line == null) return;
            foreach (var quest in line.Quests) (progress?.CompletedQuestIDs?.Contains(quest.ID) == true ? Completed : Pending).Add(quest);
        }
        /// <summary>
        /// A null or empty search matches every pending quest. Otherwise it matches
        /// case-insensitively against the displayed title or the ID.
        /// </summary>
        internal QuestDefinition[] Matches(string search) => Pending.Where(q => string.IsNullOrEmpty(search) || (QuestDisplay.Title(q) + " " + q.ID).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        /// <summary>
        /// A quest not in Pending counts as page 0. For example, index 17 falls on page 2.
        /// </summary>
        internal int PageOf(QuestDefinition quest) => Math.Max(0, Pending.IndexOf(quest)) / PageSize;
    }
}
