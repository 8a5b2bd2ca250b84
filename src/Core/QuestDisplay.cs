/*
 * Localizes the built-in example quest's title and goal only while they still match the shipped
 * text; any other quest's text is shown as written.
 */
namespace GearAndStorage.Core
{
    internal static class QuestDisplay
    {
        internal static string Title(QuestDefinition quest) => quest == null ? "" : quest.ID == "gearandstorage_first_supplies" && quest.Title == "První zásoby" ? GaS.L.T(quest.Title) : quest.Title;
        internal static string Goal(QuestDefinition quest) => quest.ID == "gearandstorage_first_supplies" && quest.Goal == "Po přijetí questu získej dřevo a kámen na začátek výpravy." ? GaS.L.T(quest.Goal) : quest.Goal;
    }
}
