/*
 * Keeps a coin balance inside an equipped pouch item's custom data and makes the game's inventory
 * code count, spend and receive those coins as if they were in the bag. Inventory patches send
 * ordinary coin pickups into the pouch up to its capacity, add the balance to item counts and
 * presence checks, and draw from the pouch only the part that normal coin stacks can't pay. The
 * equip patches allow one pouch at a time; swapping pouches merges their balances and returns any
 * overflow as a coin stack. Busy turns off the pickup, count, presence, spend and Tick logic while
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GearAndStorage.Core;
using HarmonyLib;
using UnityEngine;

namespace GearAndStorage;

internal static class CoinPouches
{
    internal static ConfigEntry<bool> AutoDeposit = null!;
    internal static bool Busy;
    static float nextTick;
    internal static void Initialize(BepInEx.Configuration.ConfigFile config) => AutoDeposit = config.Bind("CoinPouch","AutoDeposit",true,"Automatically store ordinary picked-up coins and quest coin rewards in the equipped pouch. Overflow stays in normal inventory.");
    /// <summary>
    /// The tier is parsed from the 14-character "GaS_CoinPouch_" prefix plus a number;
    /// "GaS_CoinPouch_3" gives 2, and any other name or a number outside 1 to 8 gives -1.
    /// </summary>
    internal static int Tier(ItemDrop.ItemData? item) { var n = item?.m_dropPrefab?.name; return n is not null && n.StartsWith("GaS_CoinPouch_", StringComparison.Ordinal) && int.TryParse(n.Substring(14), out var t) && t is >=1 and <=8 ? t - 1 : -1; }
    internal static bool IsPouch(ItemDrop.ItemData? item) => Tier(item) >= 0;
    internal static int Capacity(ItemDrop.ItemData? item) => Tier(item) < 0 ? 0 : CoinPouchState.Capacities[Tier(item)];
    /// <summary>
    /// Returns false, with balance 0, for a non-pouch or when the stored string fails
    /// CoinPouchState.TryRead.
    /// </summary>
    internal static bool Read(ItemDrop.ItemData? item, out int balance) { balance = 0; if (!IsPouch(item)) return false; item!.m_customData.TryGetValue(CoinPouchState.BalanceKey, out var raw); return CoinPouchState.TryRead(raw, out balance); }
    internal static int Balance(ItemDrop.ItemData? item) => Read(item, out var v) ? v : 0;
    /// <summary>
    /// The invariant culture keeps the stored number in the same format whatever the locale.
    /// </summary>
    internal static void Set(ItemDrop.ItemData item, int balance) => item.m_customData[CoinPouchState.BalanceKey] = balance.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal static ItemDrop.ItemData? Equipped(Player? p) => p == null ? null : p.GetInventory().m_inventory.FirstOrDefault(i => i.m_equipped && PlayerSlots.Tag(i) == PlayerSlots.PouchTag && IsPouch(i));
    internal static ItemDrop.ItemData? Wallet(Inventory inv)
    {
        // There is no wallet while the inventory isn't a tracked player inventory, while slots or
        // the player are loading, or while the player is dead.
        if (!PlayerSlots.TryState(inv, out var s) || s.Loading || s.Player.m_isLoading || s.Player.IsDead()) return null;
        return Equipped(s.Player);
    }
    /// <summary>
    /// Only plain coins count: quality 1, the current world level, no custom data and not equipped.
    /// </summary>
    internal static bool OrdinaryCoin(ItemDrop.ItemData? item) => item?.m_dropPrefab?.name == "Coins" && item.m_quality == 1 && item.m_worldLevel == Game.m_worldLevel && item.m_customData.Count == 0 && !item.m_equipped;
    internal static int Available(Inventory inv, string name, int quality, bool matchWorld)
    {
        // Only coins at quality -1 (any) or 1 draw on the pouch; with matchWorld set, a pouch from
        // a lower world level adds nothing.
        if (name != "$item_coins" || quality is not (-1 or 1)) return 0;
        var wallet = Wallet(inv);
        return wallet == null || (matchWorld && wallet.m_worldLevel < Game.m_worldLevel) ? 0 : Balance(wallet);
    }
    internal static int RewardRoom(Inventory inv)
    {
        var wallet = Wallet(inv);
        // The free room is capacity minus balance, floored at 0, and is 0 when auto deposit is
        // off, the world level differs or the balance can't be read; for example, capacity 1000
        // and balance 950 leave 50.
        return AutoDeposit.Value && wallet is not null && wallet.m_worldLevel == Game.m_worldLevel && Read(wallet, out var b) ? Math.Max(0, Capacity(wallet) - b) : 0;
    }
    internal static bool Grant(Inventory inv, int normalRows, IEnumerable<ItemDrop.ItemData> rewards)
    {
        var overflow = new List<ItemDrop.ItemData>(); var toPouch = RewardRoom(inv); int granted = 0;
        foreach (var reward in rewards)
        {
            // Each ordinary coin reward fills the remaining room; with 50 room and an 80-coin
            // reward, 50 go to the pouch and a 30-coin clone goes to overflow, while any other
            // reward goes to overflow whole.
            int take = OrdinaryCoin(reward) ? Math.Min(toPouch, reward.m_stack) : 0; toPouch -= take; granted += take;
            if (reward.m_stack > take) { var rest = reward.Clone(); rest.m_stack -= take; overflow.Add(rest); }
        }
        // The overflow is placed first, so if it doesn't fit the pouch balance is left unchanged.
        if (!QuestRewardInventory.TryGrant(inv, normalRows, overflow)) return false;
        // The wallet is non-null here because granted > 0 means RewardRoom found one.
        if (granted > 0) { var wallet = Wallet(inv)!; Set(wallet, Balance(wallet) + granted); }
        return true;
    }
    internal static void Tick(Player player)
    {
        // Real time is used, so the check runs at most four times a second even while game time is
        // paused or scaled.
        if (Busy || Time.realtimeSinceStartup < nextTick) return; nextTick = Time.realtimeSinceStartup + .25f;
        CoinPouchPrefabs.RefreshNames();
        foreach (var pouch in player.GetInventory().m_inventory.Where(IsPouch))
        {
            // Auto-equips a pouch that is tagged for the pouch slot and sits at column 7 of the
            // row just past the normal rows, but only when no pouch is equipped and nothing is
            // being dragged.
            if ((InventoryGui.instance == null || InventoryGui.instance.m_dragItem == null) && PlayerSlots.Tag(pouch) == PlayerSlots.PouchTag && !pouch.m_equipped && Equipped(player) == null && pouch.m_gridPos.x == 7 && pouch.m_gridPos.y == PlayerSlots.Track(player).NormalRows) player.EquipItem(pouch, false);
            if (PlayerSlots.Tag(pouch) != PlayerSlots.PouchTag && pouch.m_equipped) player.UnequipItem(pouch, false);
        }
    }
    internal static bool Withdraw(Player player, ItemDrop.ItemData pouch, int amount, Vector2i? position = null)
    {
        var inv = player.GetInventory();
        // Amount must be from 1 to one stack, the pouch must be the equipped one, and the readable
        // balance must cover the amount.
        if (amount <= 0 || amount > CoinPouchState.StackSize || Equipped(player) != pouch || !Read(pouch, out var balance) || amount > balance) return false;
        var prefab = ObjectDB.instance.GetItemPrefab("Coins");
        var coin = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); coin.m_dropPrefab = prefab; coin.m_worldLevel = pouch.m_worldLevel; coin.m_stack = amount;
        if (position is { } at)
        {
            // A target slot must lie inside the normal rows.
            if (at.x < 0 || at.x >= inv.GetWidth() || at.y < 0 || at.y >= PlayerSlots.Track(player).NormalRows) return false;
            var existing = inv.GetItemAt(at.x, at.y);
            if (existing != null)
            {
                // Coins merge only into an ordinary coin stack of the same world level that stays
                // within one stack; otherwise nothing moves.
                if (!OrdinaryCoin(existing) || existing.m_worldLevel != coin.m_worldLevel || existing.m_stack + amount > CoinPouchState.StackSize) return false;
                existing.m_stack += amount;
            }
            else { coin.m_gridPos = at; inv.m_inventory.Add(coin); }
        }
        else if (!QuestRewardInventory.TryGrant(inv, PlayerSlots.Track(player).NormalRows, [coin])) return false;
        // The balance is reduced only after the coins have been placed.
        Set(pouch, balance - amount); CoinPouchUi.Withdrawn = true; inv.Changed(false, false); return true;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    static class CapacityCheck
    {
        /// <summary>
        /// Runs only when vanilla refused; for example, 30 room in the pouch, 10 free in existing
        /// stacks and no empty slots cover a request of up to 40 coins.
        /// </summary>
        static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        { if (__result || !OrdinaryCoin(item) || !PlayerSlots.TryState(__instance, out var state) || state.Loading) return; var requested = stack <= 0 ? item.m_stack : stack; __result = RewardRoom(__instance) + __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + __instance.GetEmptySlots() * CoinPouchState.StackSize >= requested; }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    static class Pickup
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Anything that isn't an ordinary coin pickup into a tracked inventory with room in
            // the pouch falls through to vanilla AddItem.
            if (Busy || !OrdinaryCoin(item) || __instance.ContainsItem(item) || RewardRoom(__instance) == 0 || !PlayerSlots.TryState(__instance, out var state) || state.Loading) return true;
            // Returning false skips vanilla AddItem, and Grant's result becomes the result.
            __result = Grant(__instance, state.NormalRows, [item]); if (__result) __instance.Changed(false, false); return false;
        }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    static class Count
    {
        static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result) { if (!Busy) __result += Available(__instance, name, quality, matchWorldLevel); }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
    static class Have
    {
        static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result) { if (!__result && !Busy) __result = Available(__instance, name, -1, matchWorldLevel) > 0; }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
    static class Spend
    {
        /// <summary>
        /// Running first lowers amount before other prefixes and the original method see it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (Busy || amount <= 0) return;
            var avail = Available(__instance, name, itemQuality, worldLevelBased); if (avail == 0) return;
            int normal = __instance.m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality) && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);
            // The pouch pays only what the normal stacks lack; for example, a cost of 100 with 60
            // in stacks and 500 in the pouch takes 40 from the pouch, and vanilla removes the
            // other 60.
            int fromPouch = Math.Min(avail, Math.Max(0, amount - normal));
            if (fromPouch > 0) { var wallet = Wallet(__instance)!; Set(wallet, Balance(wallet) - fromPouch); amount -= fromPouch; }
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static class Equip
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsPouch(item) || __instance is not Player player) return true; __result = false;
            // The pouch slot is at column 7, so an inventory narrower than 8 columns can't equip a
            // pouch.
            var inv = player.GetInventory(); if (!inv.ContainsItem(item) || player.IsDead() || inv.GetWidth() < 8) return false;
            var old = Equipped(player);
            if (old != null && old != item)
            {
                // A swap is refused if either balance can't be read, or if the old pouch holds
                // coins of another world level.
                if (!Read(old, out var from) || !Read(item, out var to) || (from > 0 && old.m_worldLevel != item.m_worldLevel)) return false;
                // For example, 800 coins in the old pouch and 300 in the new one, with a capacity
                // of 1000, leave 1000 in the new pouch and 100 as overflow.
                var total = from + to; var toNew = Math.Min(total, Capacity(item)); var overflow = total - toNew;
                if (overflow > 0)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab("Coins");
                    var residue = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); residue.m_dropPrefab = prefab; residue.m_worldLevel = item.m_worldLevel; residue.m_stack = overflow;
                    // If the overflow can't be placed, the swap is aborted before either balance
                    // changes.
                    if (!QuestRewardInventory.TryGrant(inv, PlayerSlots.Track(player).NormalRows, [residue])) return false;
                }
                Set(old, 0); Set(item, toNew); old.m_equipped = false; PlayerSlots.SetTag(old, PlayerSlots.None);
            }
            item.m_equipped = true; PlayerSlots.SetTag(item, PlayerSlots.PouchTag); PlayerSlots.Normalize(player); CoinPouchEpicLoot.Invalidate(player); inv.Changed(false, false); __result = true; return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static class Unequip
    {
        /// <summary>
        /// Vanilla is skipped for pouches; the flag and the slot tag are cleared, and the balance
        /// stays in the item.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item) { if (IsPouch(item) && __instance is Player player) { item.m_equipped = false; PlayerSlots.SetTag(item, PlayerSlots.None); CoinPouchEpicLoot.Invalidate(player); return false; } return true; }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    static class UnequipAll
    {
        /// <summary>
        /// Only the flag is cleared and the slot tag is kept, so Tick can re-equip the pouch if it
        /// still sits in the pouch slot.
        /// </summary>
        static void Prefix(Humanoid __instance) { if (__instance is Player p && Equipped(p) is { } pouch) { pouch.m_equipped = false; CoinPouchEpicLoot.Invalidate(p); } }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    static class Tooltip
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            int tier = Tier(item); if (tier < 0) return;
            __result += "\n\n" + GaS.L.T("Click: withdraw coins. Shift: split stack. Right-click: unequip. Ctrl + right-click: upgrade at workbench.");
            // An unreadable balance is reported in the tooltip instead of being shown as 0.
            __result += "\n\n" + (Read(item, out var balance) ? $"{balance:N0} / {Capacity(item):N0} {GaS.L.T("coins")}" : $"{GaS.L.T("Pouch data cannot be read. Contents preserved.")}");
            __result += "\n" + (CoinPouchEpicLoot.Available ? $"{GaS.L.T("Passive (Epic Loot)")}: {GaS.L.T(CoinPouchEpicLoot.Effects[tier])} +{CoinPouchEpicLoot.Values[tier]}%" : GaS.L.T("Install Epic Loot to enable the passive."));
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    static class IsEquipped
    {
        /// <summary>
        /// A pouch counts as equipped only while its flag is set and it is still in this player's
        /// inventory.
        /// </summary>
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) { if (IsPouch(item) && __instance is Player p) __result = item.m_equipped && p.GetInventory().ContainsItem(item); }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.UnequipDeathDropItems))]
    static class Death
    {
        /// <summary>
        /// The flag is cleared before the vanilla death-drop unequip runs, and the slot tag is
        /// kept.
        /// </summary>
        static void Prefix(Player __instance) { if (Equipped(__instance) is { } pouch) { pouch.m_equipped = false; CoinPouchEpicLoot.Invalidate(__instance); } }
    }
}
