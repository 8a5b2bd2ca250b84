/*
 * Exercises the player inventory layout. Scripted sessions through Start.Run give items, click
 * grid cells and read back the inv, gear, ui and screen reports, which Out selects by command and
 * by occurrence. The last two tests call LayoutPlanner.Arrange directly. The scripts show
 * equipment bindings on row 6 and quick-slot bindings on row 7, with GearAndStorage.slot values
 * tagging items that sit in a slot. The reported height is always the normal rows plus two slot
 * rows.
 */
using System.Linq;
using GearAndStorage.Core;
using Xunit;
using static GearAndStorage.Tests.Start;

namespace GearAndStorage.Tests
{
    public class PlayerInventoryTests
    {
        [Fact]
        public void P1_Rows()
        {
            var dir = Start.NewDir();
            // Fifty single-item helmets need ceil(50 / 8) = 7 rows. Lowering the setting to 4
            // therefore keeps 7 normal rows, reported as 8x9. The later rows 8 command gives 8x10,
            // and the second run on the same directory shows that size was saved.
            var output = Start.Run("config Player InventoryRows 9\ngive HelmetLeather 50\nconfig Player InventoryRows 4\ninv\nrows 8\ninv\nquit", "--dir", dir);
            Assert.Contains("added visible space to preserve all items (7 normal rows)", output);
            Assert.Contains("8x9 items 50 ", Out(output, "inv"));
            Assert.Contains("8x10 items 50 ", Out(output, "inv", 1));
            Assert.Contains("8x10 items 50 ", Start.Run("inv\nquit", "--dir", dir));
            var full = Start.NewDir();
            // Honey and Bread are moved from row 8 into the quick row 10 of a 9-row grid, and 72
            // helmets then fill all 9 × 8 normal cells. When the quick slot count drops to 1, the
            // expected Honey at row 11 instead of 10 shows the slot rows moved down by one.
            Start.Run("config Player InventoryRows 9\ngive Honey\ngive Bread\nkey Tab\nclick player 0 8\nclick player 0 10\nclick player 1 8\nclick player 1 10\nkey Tab\n"
                + "give HelmetLeather 72\nconfig QuickSlots Count 1\nquit", "--dir", full);
            Assert.Contains("0,11 Honey \"Honey\" 1/50 GearAndStorage.slot=5", Start.Run("inv\nquit", "--dir", full));
        }

        [Fact]
        public void P2_EquipmentSlots()
        {
            var output = Start.Run("give HelmetLeather\ngive Wood\ngive TrinketBronzeHealth\nkey Tab\nclick player 0 5\nclick player 6 6\nclick player 0 6\n"
                + "click player 1 5\nclick player 0 6\nclick player 1 5\nclick player 2 5\nclick player 5 6\nclick player 6 6\n"
                + "click player 0 6\nclick player 1 5\nclick player 0 6\nframes 1\ngear\nui\nquit");
            var gear = Out(output, "gear");
            Assert.Contains("helmet: 0,6 HelmetLeather", gear);
            Assert.Contains("trinket: 6,6 TrinketBronzeHealth", gear);
            Assert.Contains("equipped: HelmetLeather, TrinketBronzeHealth\n", gear);
            var ui = Out(output, "ui");
            Assert.Contains("Panel/cell 0,6/icon: Image HelmetLeather", ui);
            Assert.Contains("PlayerGrid/cell 1,5/icon: Image Wood", ui);
            // Each label pairs a slot-row cell with its binding text: equipment names on row 6 and
            // key chords on row 7.
            foreach (var label in new[] { "0,6/binding: \"HEAD\"", "1,6/binding: \"CHEST\"", "2,6/binding: \"LEGS\"", "3,6/binding: \"CAPE\"", "4,6/binding: \"UTILITY 1\"",
                "5,6/binding: \"UTILITY 2\"", "6,6/binding: \"TRINKET\"", "7,6/binding: \"COIN POUCH\"", "0,7/binding: \"LAlt+Y\"", "2,7/binding: \"LAlt+C\"" })
                Assert.Contains("Panel/cell " + label, ui);
        }

        [Fact]
        public void P3_QuickSlots()
        {
            // LAlt+Y is pressed once while the inventory is open and again after it closes, which
            // explains the expected counts. Cooked meat goes from 5 to 4 and Honey from 3 to 2
            // after LAlt+X.
            var output = Start.Run("give CookedMeat 5\ngive Honey 3\ngive TrophyBonemass\nkey Tab\nclick player 0 5\nclick player 0 7\nclick player 1 5\nclick player 1 7\n"
                + "key LeftAlt+Y\nkey Tab\nframes 2\nscreen\nkey LeftAlt+Y\nkey LeftAlt+X\nkey X\nspawn BossStone_Bonemass 1 1\nhang #2 TrophyBonemass\nopen #2\n"
                + "frames 1\nscreen\ninv\nconfig QuickSlots Count 1\ninv\nquit");
            var hud = Out(output, "screen");
            Assert.Contains("Box @20,866 54x54\nTexture @25,871 44x44: CookedMeat (0, 0, 1, 1)\nLabel @50,898 30x20: 5\nLabel @23,849 62x22: LAlt+Y", hud);
            Assert.Contains("Label @108,898 30x20: 3\nLabel @81,849 62x22: LAlt+X\nBox @136,866 54x54\nLabel @139,849 62x22: LAlt+C", hud);
            Assert.Contains("Box @4,886 54x54", Out(output, "screen", 1));
            // LAlt+X must use the quick slot without sitting, while a plain X still sits.
            Assert.DoesNotContain("Sitting", Out(output, "key LeftAlt+X"));
            Assert.Contains("Sitting", Out(output, "key X"));
            Assert.Contains("0,7 CookedMeat \"Cooked boar meat\" 4/20 GearAndStorage.slot=5", Out(output, "inv"));
            Assert.Contains("1,7 Honey \"Honey\" 2/50 GearAndStorage.slot=6", Out(output, "inv"));
            // After the quick slot count drops to 1, Honey leaves its slot tag and lands at 0,0 in
            // the normal grid.
            Assert.Contains("0,0 Honey \"Honey\" 2/50\n", Out(output, "inv", 1));
        }

        [Fact]
        public void P4_NormalArea()
        {
            // With 4 rows the 32 helmets fill every normal cell, so the 3 Wood are refused. The
            // dropped Demister (#2) returns to its slot at 1,5, while the Resin (#3) has no free
            // cell and is not picked up. This gives 32 + 1 = 33 items.
            var output = Start.Run("config Player InventoryRows 4\ngive Demister\nkey Tab\nclick player 0 0\nclick player 1 5\ngive HelmetLeather 32\ngive Wood 3\n"
                + "click player 1 5 Drop\nkey Tab\nspawn Resin 2 0\npickup #3 auto\npickup #2 auto\ninv\nquit");
            Assert.Contains("give: 0 Wood (3 did not fit)", output);
            Assert.Equal("pickup #3 auto\npickup: nothing picked up", Out(output, "pickup #3 auto"));
            Assert.Contains("items 33 ", Out(output, "inv"));
            Assert.Contains("1,5 Demister \"Wisp light\" 1/1 GearAndStorage.slot=6", Out(output, "inv"));
        }

        [Fact]
        public void P5_ProtectedFromStackAll()
        {
            // Wood and Honey placed in quick slots 0,7 and 1,7 stay put during the first stackall,
            // leaving 2 items. With protection turned off, the second stackall moves everything,
            // leaving 0.
            var output = Start.Run("spawn piece_chest_wood 1 1\nput #2 Wood\nput #2 Honey 5\ngive Wood 20\ngive Honey 10\nkey Tab\nclick player 0 5\nclick player 0 7\n"
                + "give Wood 60\nopen #2\nclick container 1 2 Split\nsplit 2\nclick player 0 6\nclick player 1 7\nstackall\ninv\n"
                + "config Protection ProtectFromStackAll false\nstackall\ninv\nquit");
            var inv = Out(output, "inv");
            Assert.Contains("items 2 ", inv);
            Assert.Contains("0,7 Wood \"Wood\" 50/50 GearAndStorage.slot=5", inv);
            Assert.Contains("1,7 Honey \"Honey\" 2/50 GearAndStorage.slot=6", inv);
            Assert.Contains("items 0 ", Out(output, "inv", 1));
        }

        [Fact]
        public void P6_TwoUtilityItems()
        {
            // The third Wishbone is right-clicked while both utility cells are taken, so it stays
            // at 2,0 with full durability. The equipped one drops to 98.9 over the one-second
            // wait.
            var output = Start.Run("give Demister\ngive Wishbone\ngive Wishbone\nkey Tab\nclick player 0 0\nclick player 4 6\nclick player 1 0\nclick player 5 6\n"
                + "rightclick player 2 0\nkey Tab\nwait 1\ninv\ngear\nkill #1\ngear\nquit");
            Assert.Contains("5,6 Wishbone \"Wishbone\" 1/1 durability 98.9 equipped GearAndStorage.slot=11", Out(output, "inv"));
            Assert.Contains("2,0 Wishbone \"Wishbone\" 1/1 durability 100\n", Out(output, "inv"));
            var gear = Out(output, "gear");
            Assert.Contains("equipped: Demister, Wishbone\n", gear);
            Assert.Contains("equipment 1 ", gear);
            Assert.Contains("eitr regen 0.1", gear);
            foreach (var effect in new[] { "Demister", "Wishbone", "SetEffect_Seeker" }) Assert.Contains(effect, gear.Split("status effects: ")[1]);
            // Killing the player (#1) leaves nothing equipped and no status effects.
            Assert.Contains("equipped: \n", Out(output, "gear", 1));
            Assert.EndsWith("status effects: ", Out(output, "gear", 1));
            // Clicking the belt onto 4,6 replaces the Demister there, so only Wishbone and
            // BeltStrength stay equipped.
            var swap = Start.Run("give Demister\ngive Wishbone\ngive BeltStrength\nkey Tab\nclick player 0 0\nclick player 4 6\nclick player 1 0\nclick player 5 6\n"
                + "click player 2 0\nclick player 4 6\nframes 1\ngear\nquit");
            Assert.Contains("equipped: Wishbone, BeltStrength\n", Out(swap, "gear"));
        }

        [Fact]
        public void P7_EquipmentRecovery()
        {
            // Both equipped items are dropped and picked up again, and each returns to its own
            // slot. The second helmet, dropped from 0,6 later, is checked to stay unequipped at
            // 0,5.
            var output = Start.Run("give HelmetLeather 2\ngive Demister\nkey Tab\nclick player 0 5\nclick player 0 6\nclick player 0 0\nclick player 5 6\n"
                + "click player 0 6 Drop\nclick player 5 6 Drop\nkey Tab\npickup #2\npickup #3\nframes 1\ngear\n"
                + "key Tab\nclick player 0 6 Drop\nclick player 1 5\nclick player 0 6\nkey Tab\npickup #4\nframes 2\ninv\nquit");
            Assert.Contains("helmet: 0,6 HelmetLeather", Out(output, "gear"));
            Assert.Contains("equipped: HelmetLeather, Demister\n", Out(output, "gear"));
            var inv = Out(output, "inv");
            Assert.Contains("5,6 Demister \"Wisp light\" 1/1 equipped GearAndStorage.slot=11", inv);
            Assert.Single(inv.Split('\n'), l => l.Contains("HelmetLeather") && l.Contains("equipped"));
            Assert.Contains("0,5 HelmetLeather \"Leather helmet\" 1/1 durability 200\n", inv);
        }

        /// <summary>
        /// Slot -1 marks an item with no slot tag.
        /// </summary>
        static LayoutItem Item(int id, int x, int y, int slot = -1, bool equipped = false) => new LayoutItem { Id = id, X = x, Y = y, Slot = slot, Equipped = equipped };

        [Fact]
        public void Arrange_KeepsEveryItemInItsOwnNormalCell()
        {
            // Twenty items share columns 0–2 on rows 0 and 9, so many start on the same cell. Two
            // items both claim slot 0, and only id 21 is equipped. With width 8 and 2 rows, 21
            // grid items exceed 16 cells, so a third row is added. The equipped item keeps slot 0
            // and moves to 0,3, below the 3 normal rows, while id 20 is placed in the grid.
            var items = Enumerable.Range(0, 20).Select(i => Item(i, i % 3, i < 10 ? 0 : 9)).Append(Item(20, 3, 1, 0)).Append(Item(21, 1, 1, 0, true)).ToList();
            var result = LayoutPlanner.Arrange(items, 8, 2, 3);
            Assert.Equal(3, result.NormalRows);
            Assert.Equal(22, result.Items.Count);
            var grid = result.Items.Where(i => i.Slot < 0).ToList();
            Assert.Equal(21, grid.Select(i => i.Y * 8 + i.X).Distinct().Count());
            Assert.All(grid, i => Assert.InRange(i.Y, 0, 2));
            Assert.Contains(grid, i => i.Id == 20);
            Assert.Contains(result.Items, i => i.Id == 21 && i.Slot == 0 && i.X == 0 && i.Y == 3);
        }

        [Theory]
        [InlineData(2, 8, 3, 2, 6)]
        [InlineData(7, 8, 3, 2, 7)]
        [InlineData(7, 8, 2, -1, -1)]
        [InlineData(11, 8, 0, 5, 6)]
        [InlineData(12, 8, 0, 6, 6)]
        [InlineData(13, 8, 0, 7, 6)]
        [InlineData(13, 7, 0, -1, -1)]
        public void Arrange_PlacesSlotTags(int slot, int width, int quick, int x, int y)
        {
            var placed = LayoutPlanner.Arrange(new[] { Item(0, 4, 2, slot) }, width, 6, quick).Items.Single();
            Assert.Equal(x < 0 ? -1 : slot, placed.Slot);
            // A dropped tag must still leave the item inside the 6 normal rows.
            if (x >= 0) Assert.Equal((x, y), (placed.X, placed.Y));
            else Assert.True(placed.Y < 6);
        }
    }
}
