/*
 * Lets the player treat coins held in an equipped pouch as a real coin stack on the cursor.
 * Clicking the pouch slot clones the Coins prefab item into a one-slot preview inventory and makes
 * it the drag item, and nothing leaves the pouch until that stack is placed: into the player grid
 * through CoinPouches.Withdraw, into the open container directly, or onto the ground through
 * DropOutside. The shared sourcePouch and preview fields tie the cursor to its pouch, and Ready
 * re-checks before each transfer that the same pouch is still equipped and holds enough. Dragging
 * ordinary coins onto the pouch slot deposits them instead. Harmony patches keep the preview alive
 * across container updates, send outside drops here, block vanilla moves and drops of the preview,
 * and handle right-clicks on the equipped pouch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using GearAndStorage.Core;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;
internal static class CoinPouchUi
{
    /// <summary>
    /// Set after coins leave the pouch into a container or onto the ground; the player-grid path
    /// through CoinPouches.Withdraw does not set it here. Tick clears it once the inventory screen
    /// is closed or the player is dead.
    /// </summary>
    internal static bool Withdrawn;
    /// <summary>
    /// The pouch the cursor stack was taken from. Ready refuses any transfer unless this is still
    /// the equipped pouch.
    /// </summary>
    private static ItemDrop.ItemData sourcePouch;
    /// <summary>
    /// One-slot inventory holding the virtual coin item. Its reference identity is what marks a
    /// drag as virtual in every check.
    /// </summary>
    private static Inventory preview;
    /// <summary>
    /// True only while DropOutside calls player.DropItem, so GuardVirtualDrop lets that single drop
    /// through.
    /// </summary>
    private static bool dropping;

    /// <summary>
    /// Balance is zeroed first so the out value is defined when an early condition short-circuits.
    /// The count must be from 1 to the balance and no larger than one coin stack, so a balance of
    /// 250 with a request of 300 fails.
    /// </summary>
    private static bool Ready(Player player, int count, out int balance)
    {
        balance = 0;
        return player != null && !player.IsDead() && !player.m_isLoading && !player.IsTeleporting() &&
            sourcePouch is not null && CoinPouches.Equipped(player) == sourcePouch && CoinPouches.Read(sourcePouch, out balance) &&
            count > 0 && count <= balance && count <= CoinPouchState.StackSize;
    }
    private static bool IsPreview(Inventory inv) => preview is not null && inv == preview;
    private static void Clear(InventoryGui gui) => gui.SetupDragItem(null, null, 1);

    /// <summary>
    /// Returns early while the inventory screen is open and the player is alive. Otherwise it drops
    /// the virtual cursor and forgets the pouch and preview.
    /// </summary>
    internal static void Tick()
    {
        InventoryGui gui = InventoryGui.instance;
        if (InventoryGui.IsVisible() && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()) return;
        Withdrawn = false;
        // Only a preview drag is cleared, so a real item on the cursor is left untouched.
        if (gui != null && IsPreview(gui.m_dragInventory)) Clear(gui);
        sourcePouch = null; preview = null;
    }

    /// <summary>
    /// Returns false only when no virtual drag is active and the click is not on the pouch slot of
    /// the player's own grid; every other path returns true, including refused actions.
    /// </summary>
    internal static bool Select(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.m_isLoading || player.IsTeleporting()) return false;

        if (IsPreview(gui.m_dragInventory))
        {
            bool playerTarget = grid.GetInventory() == player.GetInventory();
            // Dropping the virtual stack back on the pouch slot just cancels it. The balance is
            // only debited on placement, so there is nothing to return.
            if (playerTarget && PlayerSlots.SlotAt(PlayerSlots.Track(player), pos.x, pos.y) == PlayerSlots.PouchTag)
            {
                Clear(gui);
                return true;
            }
            // The pouch was swapped or its balance shrank since the drag began, so the stale
            // cursor is discarded.
            if (!Ready(player, gui.m_dragAmount, out _))
            {
                Clear(gui);
                return true;
            }
            Place(gui, player, grid.GetInventory(), pos);
            return true;
        }

        if (grid.GetInventory() != player.GetInventory() || PlayerSlots.SlotAt(PlayerSlots.Track(player), pos.x, pos.y) != PlayerSlots.PouchTag)
            return false;

        if (gui.m_dragItem is not null)
        {
            // A pouch dragged from the player's own inventory onto the slot is equipped; the
            // cursor stays if equipping fails.
            if (CoinPouches.IsPouch(gui.m_dragItem) && gui.m_dragInventory == player.GetInventory())
            {
                if (player.EquipItem(gui.m_dragItem, false))
                    Clear(gui);
            }
            else if (CoinPouches.OrdinaryCoin(gui.m_dragItem))
            {
                Inventory source = gui.m_dragInventory;
                bool playerTransfer = source == player.GetInventory();
                bool chestTransfer = gui.m_currentContainer != null && source == gui.m_currentContainer.GetInventory();
                ItemDrop.ItemData pouch = CoinPouches.Equipped(player);
                // Coins may come only from the player inventory or the open container, must still
                // be in it, and must share the pouch's world level.
                if (!(playerTransfer || chestTransfer) || pouch is null || !source.ContainsItem(gui.m_dragItem) ||
                    pouch.m_worldLevel != gui.m_dragItem.m_worldLevel || !CoinPouches.Read(pouch, out int balance))
                    return true;
                // The amount offered is the drag amount clamped to 0..stack. Deposit decides how
                // much the pouch's capacity accepts, so moved can be smaller than the amount
                // offered.
                int moved = CoinPouchState.Deposit(balance, CoinPouches.Capacity(pouch), Math.Max(0, Math.Min(gui.m_dragAmount, gui.m_dragItem.m_stack)));
                if (moved <= 0)
                    return true;
                ItemDrop.ItemData dragged = gui.m_dragItem;
                dragged.m_stack -= moved;
                // An emptied stack is removed from the list directly rather than left at zero.
                if (dragged.m_stack == 0) source.m_inventory.Remove(dragged);
                CoinPouches.Set(pouch, balance + moved);
                Clear(gui);
                source.Changed(false, false);
                // The pouch sits in the player inventory, so that inventory is also notified when
                // the coins came from a chest.
                if (!playerTransfer)
                    player.GetInventory().Changed(false, false);
            }
            return true;
        }
        // With an empty cursor, only the equipped pouch itself can start a drag.
        if (!CoinPouches.IsPouch(item) || CoinPouches.Equipped(player) != item) return true;
        StartDrag(gui, player, item, mod);
        return true;
    }
    private static void StartDrag(InventoryGui gui, Player player, ItemDrop.ItemData pouch, InventoryGrid.Modifier mod)
    {
        // An unreadable or empty pouch starts nothing, so no preview is created.
        if (!CoinPouches.Read(pouch, out int balance) || balance <= 0) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
        ItemDrop.ItemData virtualCoin = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        virtualCoin.m_dropPrefab = prefab;
        // The cursor holds at most one stack: a balance of 30 gives 30, and a larger balance is
        // capped at StackSize.
        virtualCoin.m_stack = Math.Min(balance, CoinPouchState.StackSize);
        // The world level is copied so the container check in Transfer and deposits back into the
        // pouch match it.
        virtualCoin.m_worldLevel = pouch.m_worldLevel;
        sourcePouch = pouch;
        preview = new Inventory("GaS.CoinPouchCursor", null, 1, 1);
        preview.m_inventory.Add(virtualCoin);
        // Split opens the game's split dialog on the preview and returns without setting up a drag
        // item here.
        if (mod == InventoryGrid.Modifier.Split && virtualCoin.m_stack > 1) { gui.ShowSplitDialog(virtualCoin, preview); return; }
        gui.SetupDragItem(virtualCoin, preview, virtualCoin.m_stack);
        if (mod == InventoryGrid.Modifier.Drop || (mod == InventoryGrid.Modifier.Move && gui.m_currentContainer == null))
        {
            DropOutside(gui);
            return;
        }
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory target = gui.m_currentContainer.GetInventory();
            // The first pass tops up existing coin stacks and the second fills empty slots. Both
            // loops stop as soon as Place empties the cursor.
            for (int y = 0; y < target.GetHeight() && gui.m_dragItem is not null; ++y)
                for (int x = 0; x < target.GetWidth() && gui.m_dragItem is not null; ++x)
                {
                    ItemDrop.ItemData other = target.GetItemAt(x, y);
                    if (other is not null && CoinPouches.OrdinaryCoin(other)) Place(gui, player, target, new Vector2i(x, y));
                }
            for (int y = 0; y < target.GetHeight() && gui.m_dragItem is not null; ++y)
                for (int x = 0; x < target.GetWidth() && gui.m_dragItem is not null; ++x)
                    if (target.GetItemAt(x, y) is null) Place(gui, player, target, new Vector2i(x, y));
        }
    }
    /// <summary>
    /// Puts as much of the cursor as fits at one cell and leaves the rest on the cursor.
    /// </summary>
    private static void Place(InventoryGui gui, Player player, Inventory target, Vector2i pos)
    {
        ItemDrop.ItemData existing = target.GetItemAt(pos.x, pos.y);
        int attemptAmount = gui.m_dragAmount;
        // The amount is limited by the room left in the existing stack. A full stack gives 0,
        // which Ready rejects, so nothing moves.
        if (existing is not null) attemptAmount = Math.Min(attemptAmount, Math.Max(0, CoinPouchState.StackSize - existing.m_stack));
        if (!Transfer(player, target, pos, attemptAmount)) return;
        int remaining = gui.m_dragAmount - attemptAmount;
        if (remaining == 0) { Clear(gui); return; }
        // Example: dragging 50 when 20 fit leaves 30 on the cursor.
        gui.m_dragItem.m_stack = remaining;
        gui.SetupDragItem(gui.m_dragItem, preview, remaining);
    }
    /// <summary>
    /// The player grid is handled by CoinPouches.Withdraw. For a container it checks bounds and,
    /// for an occupied cell, that the item is ordinary coin at the pouch's world level with room
    /// for count, before debiting the pouch.
    /// </summary>
    private static bool Transfer(Player player, Inventory target, Vector2i pos, int count)
    {
        if (!Ready(player, count, out int balance)) return false;
        if (target == player.GetInventory())
            return CoinPouches.Withdraw(player, sourcePouch, count, pos);
        InventoryGui gui = InventoryGui.instance;
        if (gui.m_currentContainer == null || target != gui.m_currentContainer.GetInventory() || pos.x < 0 || pos.x >= target.GetWidth() || pos.y < 0 || pos.y >= target.GetHeight()) return false;
        ItemDrop.ItemData existing = target.GetItemAt(pos.x, pos.y);
        if (existing is not null && (!CoinPouches.OrdinaryCoin(existing) || existing.m_worldLevel != sourcePouch.m_worldLevel || existing.m_stack + count > CoinPouchState.StackSize)) return false;
        // The container receives its own clone of the preview coin with the placed count, not the
        // cursor item.
        ItemDrop.ItemData placed = preview.m_inventory[0].Clone();
        placed.m_stack = count; placed.m_gridPos = pos;
        if (existing is not null) existing.m_stack += count; else target.m_inventory.Add(placed);
        // The balance comes from Ready, read before this change.
        CoinPouches.Set(sourcePouch, balance - count);
        Withdrawn = true;
        target.Changed(false, false); player.GetInventory().Changed(false, false);
        return true;
    }
    /// <summary>
    /// The pouch is debited before the drop and restored if DropItem reports failure. The finally
    /// block clears the dropping flag even if DropItem throws.
    /// </summary>
    private static void DropOutside(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        int amount = gui.m_dragAmount;
        if (!Ready(player, amount, out int balance)) { Clear(gui); return; }
        CoinPouches.Set(sourcePouch, balance - amount);
        dropping = true;
        try
        {
            if (!player.DropItem(preview, gui.m_dragItem, amount)) { CoinPouches.Set(sourcePouch, balance); return; }
            Withdrawn = true;
            player.GetInventory().Changed(false, false);
            Clear(gui);
        }
        finally { dropping = false; }
    }
    /// <summary>
    /// Stands in for the one SetupDragItem call in InventoryGui.UpdateContainer. A clearing call
    /// (item null) is skipped while a valid virtual drag is still on screen; any other call is
    /// forwarded unchanged.
    /// </summary>
    private static void ContainerCleanup(InventoryGui gui, ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (item is null && IsPreview(gui.m_dragInventory) && gui.m_dragItem is not null
            && preview.ContainsItem(gui.m_dragItem) && InventoryGui.IsVisible()
            && Ready(Player.m_localPlayer, gui.m_dragAmount, out _))
            return;
        gui.SetupDragItem(item, inventory, amount);
    }

    // Keep the live preview across a normal container close.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static class KeepLocalCurrencyCursor
    {
        /// <summary>
        /// Rewrites the call into a static call to ContainerCleanup. The instance receiver already
        /// on the stack becomes its first gui argument, so the argument layout matches. Anything
        /// other than exactly one match throws rather than patching blindly.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            var original = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem));
            var replacement = AccessTools.Method(typeof(CoinPouchUi), nameof(ContainerCleanup));
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
                if (instruction.Calls(original)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; ++replaced; }
            if (replaced != 1) throw new InvalidOperationException("Unexpected InventoryGui.UpdateContainer cursor cleanup; expected one SetupDragItem call, found " + replaced);
            return code;
        }
    }
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside))]
    private static class Outside { private static bool Prefix(InventoryGui __instance) { if (!IsPreview(__instance.m_dragInventory)) return true; DropOutside(__instance); return false; } }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    private static class GuardVirtualTransfer
    {
        /// <summary>
        /// The grid's own drop logic refuses any move out of the preview and reports false, so
        /// virtual coins move only through Select and Place.
        /// </summary>
        private static bool Prefix(Inventory fromInventory, ref bool __result)
        {
            if (!IsPreview(fromInventory)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    private static class GuardVirtualDrop
    {
        private static bool Prefix(Inventory inventory, ref bool __result)
        {
            // The same block for character drops, except the one drop DropOutside makes while
            // dropping is set.
            if (!IsPreview(inventory) || dropping) return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static class RightClick
    {
        /// <summary>
        /// Acts only on the equipped pouch in the player's own grid with an empty cursor. Holding
        /// Ctrl attempts an upgrade and reports the result; otherwise the pouch is unequipped and
        /// slots are normalized. Vanilla handling is skipped in both cases.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance.m_dragItem != null || item is null || CoinPouches.Equipped(player) != item || grid.GetInventory() != player.GetInventory()) return true;
            if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl))
                player.Message(MessageHud.MessageType.Center, GaS.L.T(CoinPouchPrefabs.Upgrade(player, item) ? "Pouch upgraded. Coins preserved." : "Missing materials or workbench requirements."));
            else { player.RemoveEquipAction(item); player.UnequipItem(item, false); PlayerSlots.Normalize(player); player.GetInventory().Changed(false, false); }
            return false;
        }
    }
}
