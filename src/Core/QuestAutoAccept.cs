/*
 * After a quest is completed, picks the next quest in the same journal line that is unfinished and
 * available.
 */
using System.Linq;
namespace GearAndStorage.Core
{
    internal static class QuestAutoAccept
    {
        internal static QuestDefinition Next(QuestBook book, string completedId, bool enabled)
        {
            // Returns null when the feature is disabled, when any quest is already accepted, or
            // when the given ID is not completed.
            if (!enabled || book == null || book.Progress.AcceptedQuestIDs.Count != 0 ||
                !book.Progress.CompletedQuestIDs.Contains(completedId)) return null;
            var line = QuestNavigation.ForJournal(book.Definitions).FirstOrDefault(l => l.Quests.Any(q => q.ID == completedId));
            if (line == null) return null;
            // Skips completed quests after the finished one, but checks availability only for the
            // first unfinished one.
            var next = line.Quests.SkipWhile(q => q.ID != completedId).Skip(1)
                .FirstOrDefault(q => !book.Progress.CompletedQuestIDs.Contains(q.ID));
            return next != null && book.Available(next) ? next : null;
        }
    }
}
