/*
 * Checks crafting, building and production that draw on or fill nearby chests through scripted
 * sessions, plus the pure helpers PaymentPlanner, FurnacePolicy and StationGraph. Run lets a
 * script separate commands with "; ", turns each into its own line and appends quit.
 */
using System;
using System.IO;
using System.Linq;
using GearAndStorage.Core;
using Xunit;

namespace GearAndStorage.Tests
{
    public class CraftingTests
    {
        static string Run(string script, params string[] args) => Start.Run(script.Replace("; ", "\n") + "\nquit", args);

        [Fact]
        public void C1_CraftAndBuildFromChests()
        {
            // Chest #5 at x 30 keeps its 10 DeerHide through the helmet craft, while closer chests
            // supply it. The first cape craft, made while chest #4 is open, fails; after Escape
            // and one frame the same craft succeeds. The build takes its Wood from chest #3, whose
            // listing, the last before quit, ends empty.
            var output = Run("config Crafting CraftFromChests true; spawn piece_workbench 1 0; spawn piece_chest_wood 3 0; spawn piece_chest_wood 8 0; "
                + "spawn piece_chest_wood 30 0; put #3 DeerHide 2; put #3 LeatherScraps 2; put #4 DeerHide 4; put #5 DeerHide 10; give DeerHide 1; "
                + "craft HelmetLeather; inv #3; inv #4; inv #5; put #4 DeerHide 3; open #4; craft CapeDeerHide; key Escape; frames 1; craft CapeDeerHide; "
                + "inv #4; put #3 Wood 10; build piece_chest_wood 2 2; inv #3");
            Assert.Contains("craft: HelmetLeather crafted", output);
            Assert.Contains("DeerHide \"Deer hide\" 1/50", output);
            Assert.Contains("DeerHide \"Deer hide\" 10/50", output);
            Assert.Contains("craft: CapeDeerHide not crafted", output);
            Assert.Contains("craft: CapeDeerHide crafted", output);
            Assert.DoesNotContain("New recipe: Deer hide cape", output);
            Assert.Contains("build: #6 piece_chest_wood", output);
            Assert.EndsWith("items 0 weight 0", output.Substring(0, output.LastIndexOf("> quit")).TrimEnd());
        }

        [Fact]
        public void C2_EpicLootMaterials()
        {
            // Only chests #2 and #3 count toward the Wood total (30 + 20 = 50); chest #4 at x 40
            // and the 7 carried do not. Taking 35 drains chest #2 and 5 from chest #3, leaving 15,
            // so taking 40 then yields 15.
            var output = Start.RunAlone(("config Crafting CraftFromChests true; spawn piece_chest_wood 3 0; spawn piece_chest_wood 8 0; spawn piece_chest_wood 40 0; "
                + "put #2 Wood 30; put #3 Wood 20; put #3 HelmetLeather 1; put #4 Wood 50; give Wood 7; epicloot count $item_wood; "
                + "epicloot count $item_helmetleather; epicloot take $item_wood 35; inv #3; epicloot take $item_wood 40").Replace("; ", "\n") + "\nquit\n", "--epicloot");
            Assert.Contains("Epic Loot optional crafting-material provider registered.", output);
            Assert.Contains("epicloot: cysaza.GearAndStorage: 50\n", output.Replace("\r", ""));
            Assert.Contains("epicloot: cysaza.GearAndStorage: 0\n", output.Replace("\r", ""));
            Assert.Contains("Wood \"Wood\" 15/50", output);
            Assert.Contains("epicloot: cysaza.GearAndStorage: 15", output);
        }

        [Fact]
        public void C3_FurnaceFeeding()
        {
            // wait 2 runs 100 frames. Smelter #2 fills its 10 ore slots in the chest's order, 7
            // copper then 3 tin, and takes 20 of the 30 coal, some already burnt. The kiln takes
            // none of the Wood, and smelter #6 by the guard stone stays empty although chest #7 is
            // beside it.
            var output = Run("config Furnaces AutoFeedCoalAndOre true; build smelter 5 0; build charcoal_kiln 5 5; spawn piece_chest_wood 8 0; "
                + "put #4 Coal 30; put #4 CopperOre 7; put #4 TinOre 6; put #4 Wood 10; spawn guard_stone 80 0; build smelter 80 5; "
                + "spawn piece_chest_wood 83 5; put #7 Coal 10; put #7 CopperOre 5; wait 2; objects; inv #4");
            Assert.Matches(@"#2 smelter fuel 19\.\d+/20 ore 10/10 \[(CopperOre,){7}TinOre,TinOre,TinOre\]", output);
            Assert.Contains("#3 charcoal_kiln fuel 0/0 ore 0/25 []", output);
            Assert.Contains("#6 smelter fuel 0/20 ore 0/10 []", output);
            Assert.Contains("Coal \"Coal\" 10/50", output);
            Assert.Contains("TinOre \"Tin ore\" 3/30", output);
            Assert.Contains("Wood \"Wood\" 10/50", output);
        }

        [Fact]
        public void C4_ProductionToChests()
        {
            // Output lands in chest #6: two Wood give 2 Coal, two RawMeat give 2 CookedMeat, one
            // mead base gives 6 Tasty mead, and the sap collector gives 1 Sap. Kiln #7's chest
            // holds 2000 Stone, and its Coal is left lying around it.
            var output = Run("config Production CharcoalKiln true; config Production Fermenter true; config Production CookingStation true; "
                + "config Production SapCollector true; build charcoal_kiln 5 0; build fermenter 0 5; build piece_cookingstation -5 0; "
                + "build piece_sapcollector 0 -5; spawn piece_chest_wood 2 2; build charcoal_kiln 50 0; spawn piece_chest_wood 52 0; put #8 Stone 2000; "
                + "give Wood 3; give MeadBaseTasty 1; give RawMeat 2; hang #2 Wood; hang #2 Wood; hang #3 MeadBaseTasty; hang #4 RawMeat; hang #4 RawMeat; "
                + "hang #7 Wood; wait 70; objects; inv #6");
            Assert.Contains("#7 charcoal_kiln fuel 0/0 ore 0/25 [] processed 0 around: Coal x1", output);
            Assert.Contains("#2 charcoal_kiln fuel 0/0 ore 0/25 [] processed 0 at", output);
            foreach (var stored in new[] { "Coal \"Coal\" 2/50", "CookedMeat \"Cooked boar meat\" 2/20", "MeadTasty \"Tasty mead\" 6/10", "Sap \"Sap\" 1/50" })
                Assert.Contains(stored, output);
        }

        [Fact]
        public void C5_SharedBuildArea()
        {
            // The workbench at 30 reports range 40 and the one at 90 reports 20. A wall at x 62,
            // 32 from the bench at 30, is placed; one at (90, 2) is not.
            var output = Run("config Workstations SharedBuildArea true; spawn piece_workbench 0 0; spawn piece_stonecutter 15 0; spawn piece_workbench 30 0; "
                + "spawn piece_workbench 90 0; wait 3; stations; give Stone 12; move 60 0; build stone_wall_1x1 62 0; move 88 0; build stone_wall_1x1 90 2");
            Assert.Contains("piece_workbench $piece_workbench at (30, 0) build range 40 marker 40", output);
            Assert.Contains("piece_stonecutter $piece_stonecutter at (15, 0) build range 20 marker 20", output);
            Assert.Contains("piece_workbench $piece_workbench at (90, 0) build range 20 marker 20", output);
            Assert.Contains("build: #6 stone_wall_1x1 at (62, 0)", output);
            Assert.Contains("build: stone_wall_1x1 not placed", output);
        }

        [Theory]
        [InlineData(new[] { 5, 3, 4 }, 7, new[] { 5, 2, 0 })]
        [InlineData(new[] { 2, 2 }, 5, null)]
        public void PaymentPlannerTakesInOrder(int[] available, int amount, int[] expected) => Assert.Equal(expected, PaymentPlanner.Allocate(available, amount));

        [Theory]
        [InlineData(17.5f, 20, 2)]
        [InlineData(21f, 20, 0)]
        public void FurnaceFuelSpace(float current, int maximum, int space) => Assert.Equal(space, FurnacePolicy.FuelSpace(current, maximum));

        [Theory]
        [InlineData("CopperOre", true)]
        [InlineData("Copper", false)]
        [InlineData(null, false)]
        public void FurnaceTakesOnlyRawOre(string prefab, bool ore) => Assert.Equal(ore, FurnacePolicy.IsRawOre(prefab));

        [Fact]
        public void StationGraphSpreadsThroughConnectedWorkbenches()
        {
            const string bench = "piece_workbench", cutter = "piece_stonecutter";
            // With base 20 and extended 40, the benches at 0, 30 and 65 (30 and 35 apart) reach
            // 40, the bench at 200 stays at 20 and the cutters keep 20. 100 lies within 40 of the
            // bench at 65 and 110 does not; 240 lies within 20 of the cutter at 225, yet 195 is
            // refused although it is 5 from the bench at 200.
            var graph = new StationGraph(new[] { (bench, 0f), (cutter, 15f), (bench, 30f), (bench, 65f), (bench, 200f), (cutter, 225f) }
                .Select(n => new StationNode { Type = n.Item1, X = n.Item2 }).ToArray(), 20f, 40f);
            Assert.Equal(new[] { 40f, 20f, 40f, 40f, 20f, 20f }, graph.Radius);
            Assert.True(graph.Allows(cutter, 100f, 0f));
            Assert.False(graph.Allows(cutter, 110f, 0f));
            Assert.False(graph.Allows(cutter, 195f, 0f));
            Assert.True(graph.Allows(cutter, 240f, 0f));
        }
    }
}
