/*
 * Drives the coin pouch through scripted sessions: each test runs a command script, one command
 * per line, through Start.Run or Start.RunAlone and searches the printed text, with Blocks and Out
 * picking out what one command printed, by the order it ran. Inventory lines give cell, prefab,
 * name, stack over maximum, an equipped flag and the item's custom data, where
 * GearAndStorage.pouch.coins.v1 is the pouch balance. The last two tests call CoinPouchState
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using GearAndStorage.Core;
using Xunit;
using static GearAndStorage.Tests.Start;

namespace GearAndStorage.Tests
{
    public class CoinPouchTests
    {

        /// <summary>
        /// Wears a Meadows pouch by right-clicking it in cell 0,0; once worn it is listed, and
        /// later clicked, at cell 7,6.
        /// </summary>
        const string Wear = "key Tab\ngive GaS_CoinPouch_1\nrightclick player 0 0\n";

        [Fact]
        public void K1_PouchItems()
        {
            // Making one pouch of each tier uses up every material, because the final listing
            // holds only the eight pouches, so the repeated GaS_CoinPouch_8 craft must fail.
            var materials = "LeatherScraps 10,Wood 5,DeerHide 10,Bronze 4,Guck 10,Iron 4,WolfPelt 10,Silver 4,LoxPelt 6,Flax 20,BlackMetal 6,"
                + "ScaleHide 10,Carapace 10,Softtissue 10,AskHide 10,FlametalNew 6,SealHide 10,ElakingHairBundle 10";
            var output = Start.Run("spawn piece_workbench\n" + string.Concat(materials.Split(',').Select(m => "give " + m + "\n"))
                + string.Concat(Enumerable.Range(1, 8).Select(i => $"craft GaS_CoinPouch_{i}\n")) + "craft GaS_CoinPouch_8\ninv\nquit");
            var names = new[] { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };
            for (int i = 0; i < 8; i++)
            {
                Assert.Contains($"craft: GaS_CoinPouch_{i + 1} crafted", output);
                Assert.Contains($"GaS_CoinPouch_{i + 1} \"{names[i]} pouch\" 1/1 GearAndStorage.pouch.coins.v1=0", output);
            }
            Assert.Contains("craft: GaS_CoinPouch_8 not crafted", output);
            Assert.Contains("items 8 weight 15\n", Blocks(output, "inv").Last());
        }

        [Fact]
        public void K2_Equip()
        {
            // Pouch 2, worn from cell 1,0, takes all 15000. Clicking the worn cell while holding
            // pouch 1 swaps them and moves the balance into pouch 1, which keeps 10000 and lets
            // 5000 out as loose coins, while pouch 2 drops to 0.
            var output = Start.Run("key Tab\ngive GaS_CoinPouch_1\ngive GaS_CoinPouch_2\nrightclick player 1 0\ngive Coins 15000\nclick player 0 0\nclick player 7 6\ninv\nui\nrightclick player 7 6\ninv\nquit");
            var swapped = Blocks(output, "inv")[0];
            Assert.Contains("7,6 GaS_CoinPouch_1 \"Meadows pouch\" 1/1 equipped GearAndStorage.pouch.coins.v1=10000 GearAndStorage.slot=13", swapped);
            Assert.Contains("GaS_CoinPouch_2 \"Black Forest pouch\" 1/1 GearAndStorage.pouch.coins.v1=0\n", swapped);
            Assert.Contains("Coins \"Coins\" 5000/10000", swapped);
            Assert.Contains($"cell 7,6/binding: \"{10000:N0}\"", output);
            var off = Blocks(output, "inv").Last();
            Assert.DoesNotContain("equipped", off);
            Assert.DoesNotContain("slot=", off);
            Assert.Contains("GaS_CoinPouch_1 \"Meadows pouch\" 1/1 GearAndStorage.pouch.coins.v1=10000", off);
        }

        [Fact]
        public void K3_AutoDeposit()
        {
            // With AutoDeposit on, 12000 coins fill the pouch to 10000 and leave 2000 loose; once
            // it is off, 300 more stay loose (2300).
            var output = Start.Run(Wear + "give Coins 12000\ninv\nconfig CoinPouch AutoDeposit false\ngive Coins 300\ninv\nquit");
            Assert.Contains("coins.v1=10000", Blocks(output, "inv")[0]);
            Assert.Contains("Coins \"Coins\" 2000/10000", Blocks(output, "inv")[0]);
            Assert.Contains("coins.v1=10000", Blocks(output, "inv").Last());
            Assert.Contains("Coins \"Coins\" 2300/10000", Blocks(output, "inv").Last());
            // After 48 helmets are given, the spawned coins are still picked up into the pouch,
            // which reads 1; the trailing space keeps 10 or 10000 from matching.
            var full = Start.Run(Wear + "give HelmetLeather 48\nspawn Coins 2 0\npickup #2 auto\ninv\nquit");
            Assert.Contains("pickup: picked up", Out(full, "pickup #2 auto"));
            Assert.Contains("coins.v1=1 ", Out(full, "inv"));
        }

        [Fact]
        public void K4_Spending()
        {
            // Loose coins are spent before the pouch. There are 5000 loose (given before the pouch
            // is worn) and 10000 in it: buying for 3000 leaves 2000 loose, 9000 takes those 2000
            // plus 7000 from the pouch (3000 left), 4000 is refused and 3000 empties it.
            var output = Start.Run("give Coins 5000\n" + Wear + "give Coins 10000\nbuy Wood 3000\ninv\nbuy Wood 9000\ninv\nbuy Wood 4000\nbuy Wood 3000\ninv\nquit");
            Assert.Contains("Coins \"Coins\" 2000/10000", Blocks(output, "inv")[0]);
            Assert.Contains("coins.v1=10000", Blocks(output, "inv")[0]);
            Assert.DoesNotContain("Coins \"Coins\"", Blocks(output, "inv")[1]);
            Assert.Contains("coins.v1=3000", Blocks(output, "inv")[1]);
            Assert.Contains("buy: not enough coins", Blocks(output, "buy Wood 4000")[0]);
            Assert.Contains("buy: Wood for 3000 coins", Blocks(output, "buy Wood 3000")[1]);
            Assert.Contains("coins.v1=0", Blocks(output, "inv").Last());
            Assert.Contains("Wood \"Wood\" 3/50", Blocks(output, "inv").Last());
        }

        [Fact]
        public void K5_ByHand()
        {
            // The pouch's 9000 leave by splits: 1500 go to cell 3,2 and 1000 are dropped outside,
            // leaving 6500. Move sends all 6500 into chest #2, and 2000 split off there and
            // dropped on cell 7,6 return to the pouch, leaving 4500 in the chest.
            var output = Start.Run("spawn piece_chest_wood 2 2\n" + Wear + "give Coins 9000\nclick player 7 6 Split\nsplit 1500\nclick player 3 2\n"
                + "click player 7 6 Split\nsplit 1000\noutside\nclick player 7 6\nkey Tab\ninv\nopen #2\nclick player 7 6 Move\ninv #2\n"
                + "click container 0 0 Split\nsplit 2000\nclick player 7 6\ninv\ninv #2\nobjects\nquit");
            Assert.Contains("coins.v1=6500", Blocks(output, "inv")[0]);
            Assert.Contains("Coins \"Coins\" 6500/10000", Blocks(output, "inv #2")[0]);
            var player = Blocks(output, "inv")[1];
            Assert.Contains("3,2 Coins \"Coins\" 1500/10000", player);
            Assert.Contains("coins.v1=2000", player);
            Assert.Contains("0,0 Coins \"Coins\" 4500/10000", Blocks(output, "inv #2")[1]);
            Assert.Contains("Coins x1000", Blocks(output, "objects")[0]);
        }

        [Fact]
        public void K6_Upgrade()
        {
            // 5 DeerHide are not enough; with 10 DeerHide and 4 Bronze the worn pouch becomes the
            // Black Forest tier in place, keeps its 9000 and consumes the materials (items 1).
            var output = Start.Run("spawn piece_workbench\n" + Wear + "give Coins 9000\ngive DeerHide 5\nrightclick player 7 6 LeftControl\n"
                + "give DeerHide 5\ngive Bronze 4\nrightclick player 7 6 LeftControl\ninv\nquit");
            Assert.Contains("Missing materials or workbench requirements.", output);
            Assert.Contains("Pouch upgraded. Coins preserved.", output);
            var inv = Blocks(output, "inv").Last();
            Assert.Contains("7,6 GaS_CoinPouch_2 \"Black Forest pouch\" 1/1 equipped GearAndStorage.pouch.coins.v1=9000", inv);
            Assert.Contains("items 1 ", inv);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void K7_TooltipAndPassive(bool epicLoot)
        {
            // Pouch 2 holds 9000 of 20000; the second effects listing, taken after right-clicking
            // the pouch off, must be empty.
            var script = "key Tab\ngive GaS_CoinPouch_2\nrightclick player 0 0\ngive Coins 9000\nhover player 7 6\nui\nepicloot effects\nrightclick player 7 6\nepicloot effects\nquit";
            var output = Start.RunAlone(script, epicLoot ? ["--epicloot"] : []);
            Assert.Contains("Click: withdraw coins.", output);
            Assert.Contains($"{9000:N0} / {20000:N0} coins", output);
            Assert.Contains(epicLoot ? "Passive (Epic Loot): Movement speed +2%" : "Install Epic Loot to enable the passive.", output);
            if (!epicLoot) return;
            Assert.Contains("epicloot: ModifyMovementSpeed 2", Blocks(output, "epicloot effects")[0]);
            Assert.Contains("epicloot: no active magic effects", Blocks(output, "epicloot effects")[1]);
        }

        [Theory]
        [InlineData(2400, "nothing picked up", 7000, "Coins x5000")]
        [InlineData(2350, "picked up", 10000, "Coins \"Coins\" 2000/10000")]
        public void Pickup_OverflowNeedsRoom(int stone, string result, int balance, string coins)
        {
            // 5000 coins are dropped outside as object #2, then the worn pouch gets 7000, so
            // picking up #2 means 3000 into the pouch and 2000 into the inventory. With 2400 Stone
            // the pickup is refused whole (balance 7000, 5000 still lying); with 2350 it goes
            // through (10000, 2000 loose).
            var output = Start.Run($"give Coins 5000\nkey Tab\nclick player 0 5\noutside\ngive GaS_CoinPouch_1\nrightclick player 0 0\ngive Coins 7000\ngive Stone {stone}\n"
                + "pickup #2\ninv\nobjects\nquit");
            Assert.Contains("pickup: " + result, output);
            Assert.Contains("coins.v1=" + balance, Blocks(output, "inv").Last());
            Assert.Contains(coins, output.Substring(output.LastIndexOf("> pickup")));
        }

        [Fact]
        public void Swap_OverflowWithoutRoom_IsRefused()
        {
            // As in K2 but with 2350 Stone: the 5000 that pouch 1 could not hold have nowhere to
            // go, so the swap is refused and pouch 2 stays worn with all 15000.
            var output = Start.Run("key Tab\ngive GaS_CoinPouch_1\ngive GaS_CoinPouch_2\nrightclick player 1 0\ngive Coins 15000\ngive Stone 2350\nclick player 0 0\nclick player 7 6\ninv\nquit");
            var inv = Blocks(output, "inv").Last();
            Assert.Contains("0,0 GaS_CoinPouch_1 \"Meadows pouch\" 1/1 GearAndStorage.pouch.coins.v1=0", inv);
            Assert.Contains("7,6 GaS_CoinPouch_2 \"Black Forest pouch\" 1/1 equipped GearAndStorage.pouch.coins.v1=15000", inv);
            Assert.DoesNotContain("Coins \"Coins\"", inv);
        }

        [Theory]
        [InlineData(null, true, 0)]
        [InlineData("100000", true, 100000)]
        [InlineData("100001", false, 0)]
        [InlineData("-5", false, 0)]
        public void State_TryRead(string value, bool ok, int balance)
        {
            // A missing value reads as 0; values outside 0 to 100000, such as 100001 or -5, are
            // rejected.
            Assert.Equal(ok, CoinPouchState.TryRead(value, out var read));
            if (ok) Assert.Equal(balance, read);
        }

        [Theory]
        [InlineData(8000, 10000, 5000, 2000)]
        [InlineData(0, 10000, -5, 0)]
        [InlineData(12000, 10000, 100, 0)]
        public void State_Deposit(int balance, int capacity, int offered, int deposited) => Assert.Equal(deposited, CoinPouchState.Deposit(balance, capacity, offered));
    }
}
