/*
 * Builds the mod's data folder paths under a given config root. Ensure creates the folders and
 * seeds an example quest file the first time the quest folder appears.
 */
namespace GearAndStorage.Core
{
    internal sealed class ModDataLayout
    {
        internal const string ExampleQuest = "{\n  \"Quests\": [\n    {\n      \"ID\": \"gearandstorage_first_supplies\",\n      \"Title\": \"První zásoby\",\n      \"Goal\": \"Po přijetí questu získej dřevo a kámen na začátek výpravy.\",\n      \"Rarity\": \"Common\",\n      \"PreReqID\": null,\n      \"KillReqs\": [],\n      \"GatherReqs\": [\n        { \"Prefab\": \"Wood\", \"Amount\": 10 },\n        { \"Prefab\": \"Stone\", \"Amount\": 5 }\n      ],\n      \"RewardItems\": [{ \"Prefab\": \"Coins\", \"Amount\": 10 }],\n      \"SkillRewards\": []\n    }\n  ]\n}";

        internal string Root { get; }
        internal string SettingsPath => System.IO.Path.Combine(Root, "GearAndStorage.cfg");
        internal string Quests => System.IO.Path.Combine(Root, "Quests");
        internal string Progress => System.IO.Path.Combine(Root, "Progress");

        internal ModDataLayout(string configRoot) { Root = System.IO.Path.Combine(configRoot, "GearAndStorage"); }

        internal void Ensure()
        {
            // This check runs before any folder is created, so the example is written only when
            // Quests did not exist yet. Deleting the example later does not bring it back while
            // the folder remains.
            bool first = !System.IO.Directory.Exists(Quests);
            System.IO.Directory.CreateDirectory(Root);
            System.IO.Directory.CreateDirectory(Quests);
            System.IO.Directory.CreateDirectory(Progress);
            if (first) System.IO.File.WriteAllText(System.IO.Path.Combine(Quests, "quest_example.json"), ExampleQuest);
        }
    }
}
