/*
 * Extends the player's inventory grid with two rows below the normal rows, one for equipment slots
 * and one for a quick-slot bar. Each item's slot is stored as a number in its custom data under
 * SlotKey. A per-inventory State, kept in a weak table keyed by the Inventory, remembers the
 * player, the visible row count and whether loading is in progress. Normalize rebuilds the layout
 * through LayoutPlanner and sets the grid height to NormalRows + 2; it runs after load, before
 * save, on resize and before invalid items are dropped. The Inventory patches keep vanilla
 * searches and adds inside the normal rows and send tagged items to their slot cells.
 */
using HarmonyLib;
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using System.Collections.Generic;
using GearAndStorage.Core;
using System.Runtime.CompilerServices;

namespace GearAndStorage
{
    static class PlayerSlots
    {
        /// <summary>
        /// Stored per Inventory; the NormalRows value here is only a default until Track replaces
        /// it with the configured row count.
        /// </summary>
        internal sealed class State
        {
            internal Player Player;
            internal bool Loading;
            internal int NormalRows = 6;
        }
        /// <summary>
        /// Entries disappear along with their Inventory, so nothing has to be removed when a player
        /// object goes away.
        /// </summary>
        static readonly ConditionalWeakTable<Inventory, State> States = new ConditionalWeakTable<Inventory, State>();
        internal const string SlotKey = "GearAndStorage.slot";
        /// <summary>
        /// Slot numbers 0 to 4 follow EquipmentIndex, 11 to 13 are extra cells, and quick slots are
        /// numbered upward from LayoutPlanner.EquipmentCount; None marks an untagged item.
        /// </summary>
        internal const int None = -1, Head = 0, Chest = 1, Legs = 2, Shoulders = 3, Utility = 4, SecondUtility = 11, Trinket = 12, PouchTag = 13;
        /// <summary>
        /// Counts active StackAll calls on a tracked inventory while protection is on; while it is
        /// above zero, AddPatch refuses tagged items.
        /// </summary>
        static int stackDepth;

        [HarmonyPatch(typeof(Player), "Awake")] static class AwakePatch
        { static void Postfix(Player __instance) => Track(__instance); }
        [HarmonyPatch(typeof(Player), "Load")] static class LoadPatch
        {
            static void Prefix(Player __instance)
            {
                // Loading makes Normalize and the grid patches stand aside until Postfix or
                // Finalizer clears it.
                var state = Track(__instance); state.Loading = true;
                EquipmentRecovery.Clear(__instance);
                // Raises the height before vanilla loading so that items saved in the two slot
                // rows have cells to load into; saved rows ("invrows", loaded later) may be up to 9.
                __instance.GetInventory().m_height = Math.Max(__instance.GetInventory().GetHeight(), Math.Max(state.NormalRows, 9) + 2);
            }
            /// <summary>
            /// Loading is cleared before Normalize, because Normalize returns early while the flag
            /// is set.
            /// </summary>
            static void Postfix(Player __instance) { Track(__instance).Loading=false;  Normalize(__instance); }
            /// <summary>
            /// The finalizer also runs when Load throws, so the flag cannot stay set and block the
            /// patches.
            /// </summary>
            static void Finalizer(Player __instance) => Track(__instance).Loading = false;
        }
        [HarmonyPatch(typeof(Player), "Save")] static class SavePatch
        { static void Prefix(Player __instance) => Normalize(__instance); }
        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")] static class InvalidItemsPatch
        {
            static bool Prefix(Humanoid __instance)
            {
                // Humanoids that are not players keep the vanilla behaviour.
                if (!(__instance is Player player)) return true;
                // Skipping the vanilla drop during load keeps items that sit in the grown slot
                // rows from being dropped.
                if (Track(player).Loading || player.m_isLoading) return false;
                Normalize(player);
                return true;
            }
        }
        [HarmonyPatch(typeof(Player), "SetInventorySize")] static class ResizePatch
        {
            static bool Prefix(Player __instance, int rows)
            {
                // Saves the requested row count, clamped to 0..9, as a player key that Normalize
                // reads back; e.g. 12 is stored as 9.
                __instance.AddUniqueKeyValue("invrows",Math.Max(0,Math.Min(9,rows)).ToString());
                Normalize(__instance);
                if (InventoryGui.instance && __instance == Player.m_localPlayer)
                    InventoryGui.instance.SetInventorySize(Track(__instance).NormalRows);
                // The vanilla resize is always skipped; Normalize sets the grid height instead.
                return false;
            }
        }

        /// <summary>
        /// Creates the state on first use with the configured row count; later calls return the
        /// same instance for that inventory.
        /// </summary>
        internal static State Track(Player player) => States.GetValue(player.GetInventory(), _ => new State { Player = player, NormalRows = Plugin.Rows.Value });
        internal static bool TryState(Inventory inventory, out State state) => States.TryGetValue(inventory, out state);

        internal static int EquipmentIndex(ItemDrop.ItemData item)
        {
            if (CoinPouches.IsPouch(item)) return PouchTag;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return Head;
                case ItemDrop.ItemData.ItemType.Chest: return Chest;
                case ItemDrop.ItemData.ItemType.Legs: return Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return Shoulders;
                case ItemDrop.ItemData.ItemType.Utility: return Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return Trinket;
                default: return None;
            }
        }

        /// <summary>
        /// A missing or non-numeric tag reads as None.
        /// </summary>
        internal static int Tag(ItemDrop.ItemData item)
        { return item != null && item.m_customData.TryGetValue(SlotKey, out var raw) && int.TryParse(raw, out var slot) ? slot : None; }
        internal static void SetTag(ItemDrop.ItemData item, int slot)
        { if (slot < 0) item.m_customData.Remove(SlotKey); else item.m_customData[SlotKey] = slot.ToString(); }
        /// <summary>
        /// Pouch, trinket and second-utility cells accept only their own kind of item. Other
        /// numbers must lie below EquipmentCount + QuickCount; quick slots accept any item and
        /// equipment slots only a matching EquipmentIndex. None fails, and so does a removed quick
        /// slot: with 3 quick slots, EquipmentCount + 3 is invalid.
        /// </summary>
        internal static bool ValidSlot(ItemDrop.ItemData item, int slot) =>
            slot == PouchTag ? CoinPouches.IsPouch(item) :
            slot == Trinket ? EquipmentIndex(item) == Trinket :
            slot == SecondUtility ? EquipmentIndex(item) == Utility :
            slot >= 0 && slot < LayoutPlanner.EquipmentCount + Plugin.QuickCount.Value &&
            (slot >= LayoutPlanner.EquipmentCount || EquipmentIndex(item) == slot);
        /// <summary>
        /// Pouch, trinket and second utility have fixed columns, equipment uses the slot number as
        /// its column, and quick slots use their offset from EquipmentCount; slots that are not
        /// equipment move one row down. E.g. with 6 normal rows, quick slot EquipmentCount + 1
        /// gives (1, 7).
        /// </summary>
        internal static Vector2i Position(State state, int slot)
        { return new Vector2i(slot == PouchTag ? 7 : slot == Trinket ? 6 : slot == SecondUtility ? 5 : slot < LayoutPlanner.EquipmentCount ? slot : slot - LayoutPlanner.EquipmentCount, state.NormalRows + (LayoutPlanner.IsEquipment(slot) ? 0 : 1)); }
        /// <summary>
        /// Reverses Position for cells in the two slot rows; any other cell, including quick
        /// columns at or past QuickCount, returns None.
        /// </summary>
        internal static int SlotAt(State state, int x, int y)
        {
            if (y == state.NormalRows && x >= 0 && x < LayoutPlanner.EquipmentCount) return x;
            if (y == state.NormalRows && x == 5) return SecondUtility;
            if (y == state.NormalRows && x == 6) return Trinket;
            if (y == state.NormalRows && x == 7) return PouchTag;
            return y == state.NormalRows + 1 && x >= 0 && x < Plugin.QuickCount.Value ? LayoutPlanner.EquipmentCount + x : None;
        }
        /// <summary>
        /// Returns the first item that carries the tag, or null.
        /// </summary>
        internal static ItemDrop.ItemData GetSlot(Player player, int slot) =>
            player.GetInventory().GetAllItems().FirstOrDefault(x => Tag(x) == slot);

        internal static void Normalize(Player player)
        {
            var state=Track(player);
            // Does nothing while loading, so the vanilla loader can place items into the
            // temporarily grown grid.
            if(state.Loading||player.m_isLoading)return;
            var inv = player.GetInventory();
            // Saved rows may be larger than the setting (downgrade or
            // transferred save); the larger value is kept.
            var rows=Plugin.Rows.Value;
            // E.g. a setting of 6 with a saved 8 gives 8 rows; saved values above 9 count as 9.
            if(player.TryGetUniqueKeyValue("invrows",out var raw)&&int.TryParse(raw,out var saved))
                rows=Math.Max(rows,Math.Min(9,saved));

            var source=inv.GetAllItems();
            var layout=new List<LayoutItem>(source.Count);
            // Id is the index into source, so the results from Arrange map back to the same item
            // objects.
            for(int index=0;index<source.Count;index++)
            {
                var item=source[index];
                int slot=Tag(item);
                // An equipped gear item is pinned to its equipment slot whatever its stored tag;
                // the reference match against DualUtility.Extra sends the second worn utility item
                // to SecondUtility.
                if(item.m_equipped&&EquipmentIndex(item)>=0)
                    slot=object.ReferenceEquals(item,DualUtility.Extra(player))?SecondUtility:
                        EquipmentIndex(item);
                // Invalid tags, such as a quick slot removed by lowering QuickCount, become None,
                // so the planner treats the item as ordinary inventory.
                if(!ValidSlot(item,slot))slot=None;
                layout.Add(new LayoutItem
                {
                    Id=index,X=item.m_gridPos.x,Y=item.m_gridPos.y,Slot=slot,
                    Equipped=item.m_equipped
                });
            }
            var result=LayoutPlanner.Arrange(layout,inv.GetWidth(),rows,
                                            Plugin.QuickCount.Value);
            // Warns only when the planner needed more rows than wanted and the count differs from
            // the last one, so the message is not repeated every frame.
            if(result.NormalRows>rows&&result.NormalRows!=state.NormalRows)
                Plugin.Log.LogWarning("Inventory recovery: added visible space to preserve all items ("+
                    result.NormalRows+" normal rows).");
            state.NormalRows=result.NormalRows;
            foreach(var placed in result.Items)
            {
                var item=source[placed.Id];
                item.m_gridPos=new Vector2i(placed.X,placed.Y);
                SetTag(item,placed.Slot);
            }
            // The two rows below the normal rows hold the equipment and quick-slot cells.
            inv.m_height=state.NormalRows+2;
        }

        // Quick slots occupy a separate bar; normal inventory searches edit only the main rows
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")] static class EmptyCellPatch
        {
            static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                // Only tracked inventories outside loading are handled; any inventory without a
                // State falls through to vanilla.
                if (!TryState(__instance, out var state) || state.Loading) return true;
                for (int row = 0; row < state.NormalRows; row++)
                {
                    // topFirst scans from row 0 downward, otherwise from the last normal row
                    // upward; slot rows are never offered.
                    int y = topFirst ? row : state.NormalRows - row - 1;
                    for (int x = 0; x < __instance.GetWidth(); x++)
                        if (__instance.GetItemAt(x, y) == null) { __result = new Vector2i(x, y); return false; }
                }
                // (-1,-1) means no free cell, and the vanilla search is skipped.
                __result = new Vector2i(-1, -1);
                return false;
            }
        }
        [HarmonyPatch(typeof(Inventory), "GetEmptySlots")] static class EmptyCountPatch
        {
            static bool Prefix(Inventory __instance, ref int __result)
            {
                if (!TryState(__instance, out var state) || state.Loading) return true;
                int count=0;
                // Only normal-row cells are counted, so empty equipment or quick cells are not
                // free space.
                for (int y=0;y<state.NormalRows;y++)for(int x=0;x<__instance.GetWidth();x++)
                    if(__instance.GetItemAt(x,y)==null)count++;
                __result = count;return false;
            }
        }
        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")] static class HasSpacePatch
        {
            static bool Prefix(Inventory __instance, ref bool __result)
            {
                if (!TryState(__instance, out var state)||state.Loading) return true;
                // Uses the patched count, so having space means a free normal cell.
                __result = __instance.GetEmptySlots() > 0; return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        static class CanAddPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (!TryState(__instance, out var state) || state.Loading) return true;
                int slot = Tag(item);
                Vector2i cell = Position(state,slot);
                // && binds before ||, so the item fits either in its own empty slot cell or
                // through free stack space plus empty normal cells times the maximum stack. E.g.
                // 10 free in stacks and 2 empty cells with a maximum of 50 cover up to 110. A
                // stack of 0 or less checks the item's own stack.
                __result = ValidSlot(item, slot) && __instance.GetItemAt(cell.x, cell.y) == null ||
                           __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                           __instance.GetEmptySlots() * item.m_shared.m_maxStackSize >= (stack <= 0 ? item.m_stack : stack);
                return false;
            }
        }
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        static class StackPatch
        {
            // While the player inventory is stacked into a container, items
            // tagged with a slot are refused by AddPatch.
            static void Prefix(Inventory fromInventory, out bool __state) => __state = Plugin.ProtectSlots.Value && TryState(fromInventory, out _) && ++stackDepth > 0;
            /// <summary>
            /// Runs even if StackAll throws and undoes only an increment made by this call's
            /// Prefix, which keeps nested calls balanced.
            /// </summary>
            static void Finalizer(bool __state) { if (__state) stackDepth--; }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        static class AddPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result, out bool __state)
            {
                // __state records whether the item was new to this inventory before the call, so
                // Postfix queues recovery only for real additions; tagged items are refused while
                // a protected StackAll is running.
                __state = !__instance.ContainsItem(item); if (stackDepth > 0 && Tag(item)>=0) { __result = false; return false; }
                // Items that QuickStack marks as protected are likewise refused while its transfer
                // runs.
                if (QuickStack.Transferring && QuickStack.Protected(item)) { __result = false; return false; }
                // Items already present, and inventories that are not tracked, use the vanilla
                // add.
                if (!TryState(__instance, out var state) || state.Loading || __instance.ContainsItem(item)) return true;
                int slot = Tag(item);
                if (!ValidSlot(item, slot)) return true;
                Vector2i cell = Position(state,slot);
                // An occupied or invalid slot cell falls back to the vanilla add, whose cell
                // search is limited to the normal rows.
                if (__instance.GetItemAt(cell.x, cell.y) != null) return true;
                // Placing the item directly skips vanilla stacking and cell search, so it lands in
                // its tagged slot.
                item.m_gridPos = cell; __instance.m_inventory.Add(item);
                __instance.Changed(true,item.m_cheated&&!Achievements.IsCheatedAtAll()); __result = true; return false;
            }
            static void Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result, bool __state)
            { if (__result && __state) EquipmentRecovery.Queue(__instance, item); }
        }
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        static class CoordinatePatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
            {
                // Targets in the normal rows pass through unchanged; a slot-row cell accepts only
                // an item valid for that cell's slot. While loading, the grid grows to each saved
                // cell, so slot rows saved below recovery rows are loaded too.
                if (TryState(__instance, out var state) && state.Loading) __instance.m_height = Math.Max(__instance.m_height, y + 1);
                // state is null when TryState fails; normal-row targets and loading keep the
                // vanilla behaviour.
                if (state == null || state.Loading || y < state.NormalRows) return true;
                int slot = SlotAt(state, x, y);
                // SlotAt gives None for cells outside any slot, and ValidSlot rejects None, so
                // such targets fail.
                if (ValidSlot(item, slot)) return true;
                __result = false; return false;
            }
            static void Postfix(Inventory __instance, int x, int y, bool __result)
            { if (__result) EquipmentRecovery.Queue(__instance, __instance.GetItemAt(x, y)); }
        }
    }
}
