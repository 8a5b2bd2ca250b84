/*
 * Checks start-up through Start.Run. One test writes a config file directly under BepInEx/config
 * and checks that its value reaches the plugin's own config in its data folder. It also checks
 * that every section is written, that a Progress folder and an example quest are created, and that
 * no Harmony patches remain after quit. The other test checks that start is refused unless the
 * Valheim Plus inventory flag is false.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace GearAndStorage.Tests
{
    public class StartTests
    {
        [Fact]
        public void S1_StartAndStop()
        {
            var dir = Start.NewDir();
            var config = Path.Combine(dir, "BepInEx", "config");
            var data = Path.Combine(config, "GearAndStorage");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "cysaza.GearAndStorage.cfg"), "[Player]\nInventoryRows = 8\n");
            var output = Start.Run("quit", "--dir", dir);
            Assert.Contains("GearAndStorage 0.5.17 loaded", output);
            Assert.DoesNotContain("Error", output);
            // The session has quit by now, so any patch still registered under the plugin's
            // Harmony ID would fail this.
            Assert.False(Harmony.HasAnyPatches("cysaza.GearAndStorage"));
            var cfg = File.ReadAllText(Path.Combine(data, "GearAndStorage.cfg"));
            Assert.Contains("InventoryRows = 8", cfg);
            foreach (var section in new[] { "CoinPouch", "Controls", "Crafting", "Equipment", "Furnaces", "Player", "Portals", "Portals.Items",
                "Portals.Trophies", "Production", "Protection", "Quests", "QuestsUI", "QuickSlots", "QuickStack", "Stacks", "Trash", "Weight",
                "Workstations", "Storage.WoodChest", "Storage.PersonalChest", "Storage.ReinforcedChest", "Storage.BlackMetalChest",
                "Storage.Cart", "Storage.Karve", "Storage.Longship" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.True(Directory.Exists(Path.Combine(data, "Progress")));
            var example = Path.Combine(data, "Quests", "quest_example.json");
            Assert.True(File.Exists(example));
            // Once deleted, the example quest is not recreated on a later start.
            File.Delete(example);
            Start.Run("quit", "--dir", dir);
            Assert.False(File.Exists(example));
        }

        [Theory]
        [InlineData("true", false)]
        [InlineData("missing", false)]
        [InlineData("false", true)]
        public void S1_ValheimPlusInventory(string vplus, bool starts)
        {
            var output = Start.Run("quit", "--vplus", vplus);
            Assert.Equal(starts, output.Contains("GearAndStorage 0.5.17 loaded"));
            Assert.Equal(!starts, output.Contains("GearAndStorage not started: disable Valheim Plus [Inventory] first."));
        }
    }
}
