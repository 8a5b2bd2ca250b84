/*
 * Covers container sizes, carry weight, stack sizes, quick stacking, the trash and portal item
 * rules through scripted sessions. StackPolicy and StackBaseline are then unit-tested directly.
 * Scripted checks read each command's output with Out, so the order of commands in a script
 * decides which report an assertion sees.
 */
using System.Linq;
using GearAndStorage.Core;
using Xunit;
using static GearAndStorage.Tests.Start;

namespace GearAndStorage.Tests
{
    public class StorageTests
    {
        [Fact]
        public void T1_ContainerSizes()
        {
            // The 3x2 wood-chest setting applies to the chest spawned after it, while #2, already
            // holding 8 stacks, keeps 5x3. The Karve takes 4 columns and keeps 3 rows. The
            // tombstone is 8x4.
            var output = Start.Run("spawn piece_chest_wood 2 2\nput #2 Wood 400\nconfig Storage.WoodChest Columns 3\nconfig Storage.WoodChest Rows 2\n"
                + "spawn piece_chest_wood 4 4\nconfig Storage.Karve Columns 4\nspawn Karve 5 5\nspawn Player_tombstone 6 6\ninv #2\njoin\nframes 3\nuse 2\ninv #2\nquit");
            Assert.Contains("#3 piece_chest_wood 3x2", output);
            Assert.Contains("#4 Karve 4x3", output);
            Assert.Contains("#5 Player_tombstone 8x4", output);
            foreach (var inv in new[] { Out(output, "inv #2"), Out(output, "inv #2", 1) })
            {
                Assert.Contains("5x3 items 8 ", inv);
                Assert.Contains("4,2 Wood", inv);
            }
        }

        [Fact]
        public void T2_Weight()
        {
            // 60 Wood and 3 Iron weigh 156; a 50 percent reduction halves that to 78. The hover
            // tooltip shows the reduced weight of one stack.
            var output = Start.Run("give Wood 60\ngive Iron 3\ngear\nconfig Weight ReductionPercent 50\nconfig Weight BaseCarryCapacity 600\ngear\nkey Tab\nhover player 0 5\nui\nquit");
            Assert.Contains("weight: inventory 156 equipment 0 max carry 300", Out(output, "gear"));
            Assert.Contains("weight: inventory 78 equipment 0 max carry 600", Out(output, "gear", 1));
            Assert.Contains("Weight: 50.0", Out(output, "ui"));
        }

        [Fact]
        public void T3_StackSizes()
        {
            var dir = Start.NewDir();
            // At 100 percent, Wood stacks to 100. After the percent returns to 0, the second run
            // still loads the saved 100 stack as 100/50 instead of cutting it. New Wood picked up
            // at the normal limit fills only to 50.
            var output = Start.Run("config Stacks IncreasePercent 100\ngive Wood 220\ngive Coins 12000\ninv\nkey Tab\nclick player 0 5\noutside\nkey Tab\n"
                + "config Stacks IncreasePercent 0\ngive Stone 2200\npickup #2\nobjects\nquit", "--dir", dir);
            Assert.Contains("1,5 Wood \"Wood\" 100/100", Out(output, "inv"));
            Assert.Contains("3,5 Coins \"Coins\" 10000/10000", Out(output, "inv"));
            Assert.Contains("Wood x70", Out(output, "objects"));
            var saved = Start.Run("inv\nquit", "--dir", dir);
            Assert.Contains("1,5 Wood \"Wood\" 100/50", saved);
            Assert.Contains("2,5 Wood \"Wood\" 50/50", saved);
            Assert.Contains("3,5 Coins \"Coins\" 10000/10000", saved);
        }

        [Fact]
        public void T4_QuickStack()
        {
            // The first B runs before any chest exists. Then 30 Wood and 20 Stone, 50 items, go to
            // the two chests within range: Wood into #2 (1 + 30 + 5 = 36 by the end) and Stone
            // into #3 (21). The Demister stays at 0,0, and #4 at distance 40 is never touched.
            var output = Start.Run("key B\ngive Wood 30\ngive Stone 20\ngive Demister 1\nspawn piece_chest_wood 3 0\nspawn piece_chest 6 0\nspawn piece_chest 40 0\n"
                + "put #2 Wood 1\nput #3 Wood 1\nput #3 Stone 1\nput #3 Demister 1\nput #4 Stone 1\nkey B\ngive Wood 5\nkey B\ninv\ninv #2\ninv #3\ninv #4\nquit");
            Assert.Contains("message Center: No accessible chest in range.", Out(output, "key B"));
            Assert.Contains("message Center: Stored 50 item(s) in 2 chest(s).", Out(output, "key B", 1));
            Assert.Contains("items 1 ", Out(output, "inv"));
            Assert.Contains("0,0 Demister", Out(output, "inv"));
            Assert.Contains("message Center: Stored 5 item(s) in 1 chest(s).", Out(output, "key B", 2));
            Assert.Contains("Wood \"Wood\" 36/50", Out(output, "inv #2"));
            Assert.Contains("Stone \"Stone\" 21/50", Out(output, "inv #3"));
            Assert.Contains("Wood \"Wood\" 1/50", Out(output, "inv #3"));
            Assert.Contains("Stone \"Stone\" 1/50", Out(output, "inv #4"));
        }

        [Fact]
        public void T5_Trash()
        {
            const string stage = "click player 0 5 Split\nsplit 10\nrelease GearAndStorage.Trash\n";
            // stage splits 10 Wood onto the trash. Equipment is refused first. Cancel keeps 30,
            // Confirm deletes 10 to leave 20, and Escape closes the dialog without deleting. With
            // the trash disabled, the panel is still shown but the trash is not.
            var output = Start.Run("give Wood 30\ngive Demister 1\nkey Tab\nhover GearAndStorage.Trash\nrightclick player 0 0\nclick player 4 6\nrelease GearAndStorage.Trash\nclick player 4 6\n"
                + stage + "ui\nbutton Cancel\ninv\n" + stage + "button Confirm\ninv\n" + stage + "key Escape\nui\ninv\n"
                + "config Trash Enabled false\nspawn piece_chest_wood 2 0\nput #2 Stone 3\nopen #2\nclick container 0 2 Move\ninv #2\nui\nquit");
            Assert.Contains("message Center: Equipment and quick slots are protected.", Out(output, "release GearAndStorage.Trash"));
            var dialog = Out(output, "ui");
            Assert.Contains("Text: \"Drag an unwanted item here. You will confirm the deletion first.\"", dialog);
            Assert.Contains("Dialog/Title: \"DELETE ITEM?\"", dialog);
            Assert.Contains("Dialog/Item: \"10× Wood\"", dialog);
            Assert.Contains("Dialog/Warning: \"Permanent deletion; no materials are returned.\"", dialog);
            Assert.Contains("0,5 Wood \"Wood\" 30/50", Out(output, "inv"));
            Assert.Contains("message Center: Deleted: 10× Wood", Out(output, "button Confirm"));
            Assert.Contains("0,5 Wood \"Wood\" 20/50", Out(output, "inv", 1));
            Assert.DoesNotContain("TrashConfirm", Out(output, "ui", 1));
            Assert.Contains("0,5 Wood \"Wood\" 20/50", Out(output, "inv", 2));
            Assert.Contains("items 0 ", Out(output, "inv #2"));
            Assert.Contains("GearAndStorage.Panel", Out(output, "ui", 2));
            Assert.DoesNotContain("GearAndStorage.Trash", Out(output, "ui", 2));
            Assert.DoesNotContain("Exception", output);
        }

        [Theory]
        [InlineData("spawn piece_chest_wood 2 0\nput #2 Stone 5\nopen #2\nclick container 0 2\nrelease GearAndStorage.Trash", "Put an item from your own inventory into the trash.")]
        [InlineData("give GaS_CoinPouch_1\nrightclick player 0 0\ngive Coins 300\nrightclick player 7 6\nclick player 0 0\nrelease GearAndStorage.Trash", "Empty the coin pouch before deleting it.")]
        [InlineData("give Wood 30\nclick player 0 5\nrelease GearAndStorage.Trash\ngive Wood 5\nbutton Confirm", "The item has changed meanwhile. Put it in the trash again.")]
        [InlineData("give QuestLetter\nclick player 0 5\nrelease GearAndStorage.Trash", "Quest items cannot be deleted.")]
        public void T5_TrashRefuses(string steps, string message)
        {
            var output = Start.Run("key Tab\n" + steps + "\nquit");
            Assert.Contains("message Center: " + message, output);
            Assert.DoesNotContain("Deleted:", output);
        }

        [Fact]
        public void T6_Portals()
        {
            // Iron blocks teleport until a Bonemass trophy is hung on the boss stone; an item
            // stand is not enough. Copper then blocks again until AllowBlackForest is set. The
            // unlock message must appear exactly once.
            var output = Start.Run("give Iron 5\ngive TrophyBonemass 2\nkey Tab\nteleport\nhover player 0 5\nui\nspawn itemstand 2 0\nhang #2 TrophyBonemass\nteleport\n"
                + "spawn BossStone_Bonemass 4 0\nhang #3 TrophyBonemass\nteleport\nhover player 0 5\nui\ngive Copper 2\nteleport\nconfig Portals AllowBlackForest true\nteleport\nquit");
            Assert.Equal(new[] { false, false, true, false, true }, Enumerable.Range(0, 5).Select(i => Out(output, "teleport", i).Contains("teleport: allowed")));
            Assert.Contains("cell 0,5/noteleport", Out(output, "ui"));
            Assert.Contains("Not teleportable", Out(output, "ui"));
            Assert.DoesNotContain("noteleport", Out(output, "ui", 1));
            Assert.DoesNotContain("Not teleportable", Out(output, "ui", 1));
            Assert.Single(output.Split('\n'), l => l.EndsWith("Portal transport unlocked for this world: Swamp (trophy at altar)."));
        }

        [Fact]
        public void T7_RequirementLabels()
        {
            var output = Start.Run("give DeerHide 1200\ngive LeatherScraps 3\nkey Tab\ncraft CapeDeerHide\nui\nquit");
            Assert.Matches("res_amount: \"1\\d{3}/4\" \\(16.7pt\\)\n", output);
        }

        [Theory]
        [InlineData(50, 25, 63)]
        [InlineData(1, 500, 1)]
        [InlineData(50, -50, 50)]
        [InlineData(50, 900, 300)]
        [InlineData(20000, 500, 65535)]
        public void StackPolicy_Limit(int original, int percent, int limit) => Assert.Equal(limit, StackPolicy.Limit(original, percent));

        [Theory]
        [InlineData(120, 50, 120)]
        [InlineData(5, 1, 1)]
        public void StackPolicy_LoadedAmount(int saved, int limit, int kept) => Assert.Equal(kept, StackPolicy.LoadedAmount(saved, limit));

        [Fact]
        public void StackBaseline_DoesNotCompound()
        {
            // Update computes from the remembered original of 50, so 100 at 100 percent stays 100
            // instead of compounding to 200. OriginalForCopy maps the boosted 100 back to 50 and
            // passes 77 through. Update(100, 0) restores 50. Then 60, no longer the last boosted
            // value, becomes the new original and doubles to 120.
            var baseline = new StackBaseline(50);
            Assert.Equal(100, baseline.Update(50, 100));
            Assert.Equal(100, baseline.Update(100, 100));
            Assert.Equal(50, baseline.OriginalForCopy(100));
            Assert.Equal(50, baseline.Update(100, 0));
            Assert.Equal(77, baseline.OriginalForCopy(77));
            Assert.Equal(120, baseline.Update(60, 100));
        }
    }
}
