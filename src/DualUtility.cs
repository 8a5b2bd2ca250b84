/*
 * Gives each player a second utility slot. Per-player state in a weak table holds the extra item
 * and a swapping flag. Equipping or unequipping the extra works by swapping it into m_utilityItem
 * so the vanilla EquipItem and UnequipItem act on the normal field, then swapping back in a
 * finalizer and rerunning SetupEquipment. Other patches count the extra item in equipped checks,
 * status effects, set counts, durability drain, modifiers, weight and eitr regeneration, and
 * unequip it before unequip-all and death drops.
 */
using System; using System.Collections.Generic; using System.Runtime.CompilerServices; using GearAndStorage.Core; using HarmonyLib;
namespace GearAndStorage;
internal static class DualUtility
{
    private sealed class State { internal ItemDrop.ItemData Extra; internal bool Swapping; }
    /// <summary>
    /// A weak table, so the state goes away together with its player object.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, State> States = new();
    private static State Get(Player player) => States.GetValue(player, _ => new State());
    internal static ItemDrop.ItemData Extra(Humanoid player) => player is Player p ? Get(p).Extra : null;
    /// <summary>
    /// Unequips the extra item once it is no longer in the player's inventory.
    /// </summary>
    internal static void Validate(Player player)
    {
        ItemDrop.ItemData extra = Extra(player);
        if (extra is not null && !player.GetInventory().ContainsItem(extra)) player.UnequipItem(extra, false);
    }
    private sealed class Swap { internal Player Player; internal State State; internal ItemDrop.ItemData Primary; }
    /// <summary>
    /// Swaps the extra item into the normal field and parks the primary in state.Extra. During the
    /// swap, Extra therefore returns the primary, so it is still counted as equipped.
    /// </summary>
    private static Swap Begin(Player player)
    {
        State state = Get(player); Swap swap = new() { Player = player, State = state, Primary = player.m_utilityItem };
        player.m_utilityItem = state.Extra; state.Extra = swap.Primary; state.Swapping = true; return swap;
    }
    /// <summary>
    /// Whatever vanilla left in m_utilityItem becomes the new extra, and the primary is restored. A
    /// null swap does nothing, so finalizers can call this unconditionally.
    /// </summary>
    private static void End(Swap swap)
    { if (swap is null) return; swap.State.Extra = swap.Player.m_utilityItem; swap.Player.m_utilityItem = swap.Primary; swap.State.Swapping = false; swap.Player.SetupEquipment(); }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    private static class Equip
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, out Swap __state)
        {
            __state = null;
            // Skips non-utility items, nested calls made during a swap, and items that are already
            // equipped.
            if (__instance is not Player player || item is null || PlayerSlots.EquipmentIndex(item) != PlayerSlots.Utility || Get(player).Swapping) return true;
            State state = Get(player);
            if (player.IsItemEquiped(item)) return true;
            int tag = PlayerSlots.Tag(item);
            // The extra slot is chosen when the item is tagged for it, or when it is not tagged
            // for the first slot and only the first slot is occupied. Example: primary worn, extra
            // empty, untagged item goes to extra.
            bool wantsExtra = tag == PlayerSlots.SecondUtility || (tag != PlayerSlots.Utility && player.m_utilityItem is not null && state.Extra is null);
            ItemDrop.ItemData target = wantsExtra ? player.m_utilityItem : state.Extra;
            // Equipping onto a slot that holds an item with the same shared name is refused with a
            // false result.
            if (target is not null && target.m_shared.m_name == item.m_shared.m_name) { __result = false; return false; }
            if (wantsExtra) __state = Begin(player);
            return true;
        }
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, Swap __state)
        { if (__result && __instance is Player && PlayerSlots.EquipmentIndex(item) == PlayerSlots.Utility) PlayerSlots.SetTag(item, __state is null ? PlayerSlots.Utility : PlayerSlots.SecondUtility); }
        /// <summary>
        /// Harmony runs the finalizer even when equipping throws, so the swap is always undone.
        /// </summary>
        private static void Finalizer(Swap __state) => End(__state);
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    private static class Unequip
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out Swap __state)
        { __state = null; if (__instance is Player player && !Get(player).Swapping && item is not null && Extra(player) == item) __state = Begin(player); }
        private static void Finalizer(Swap __state) => End(__state);
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    private static class IsEquipped { private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) { if (item is not null && Extra(__instance) == item) __result = true; } }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    private static class UnequipAll { private static void Prefix(Humanoid __instance) { ItemDrop.ItemData item = Extra(__instance); if (item is not null) __instance.UnequipItem(item, false); } }
    [HarmonyPatch(typeof(Player), nameof(Player.UnequipDeathDropItems))]
    private static class Death { private static void Prefix(Player __instance) { ItemDrop.ItemData item = Extra(__instance); if (item is not null) __instance.UnequipItem(item, false); } }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    private static class Effects
    {
        /// <summary>
        /// Replaces the vanilla method for players. It collects equip and set effects from all nine
        /// slots including the extra, removes those no longer wanted, adds new ones, then stores
        /// the set. The HashSet keeps a shared effect from two items once.
        /// </summary>
        private static bool Prefix(Humanoid __instance)
        {
            if (__instance is not Player) return true;
            ItemDrop.ItemData[] current = { __instance.m_leftItem, __instance.m_rightItem, __instance.m_chestItem, __instance.m_legItem,
                __instance.m_helmetItem, __instance.m_shoulderItem, __instance.m_utilityItem, __instance.m_trinketItem, Extra(__instance) };
            HashSet<StatusEffect> desired = new();
            foreach (ItemDrop.ItemData item in current)
                if (item is not null)
                {
                    if (item.m_shared.m_equipStatusEffect != null) desired.Add(item.m_shared.m_equipStatusEffect);
                    if (__instance.HaveSetEffect(item)) desired.Add(item.m_shared.m_setStatusEffect);
                }
            foreach (StatusEffect effect in __instance.m_equipmentStatusEffects)
                if (!desired.Contains(effect)) __instance.m_seman.RemoveStatusEffect(effect.NameHash(), false);
            foreach (StatusEffect effect in desired)
                if (!__instance.m_equipmentStatusEffects.Contains(effect)) __instance.m_seman.AddStatusEffect(effect, false, 0, 0f, -1);
            __instance.m_equipmentStatusEffects.Clear(); __instance.m_equipmentStatusEffects.UnionWith(desired);
            return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetSetCount))]
    private static class SetCount
    {
        private static void Postfix(Humanoid __instance, string setName, ref int __result)
        {
            ItemDrop.ItemData item = Extra(__instance);
            // Adds one when the extra item belongs to the set.
            if (item?.m_shared.m_setName == setName) ++__result;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
    private static class Durability { private static void Postfix(Humanoid __instance, float dt) { ItemDrop.ItemData item = Extra(__instance); if (item is not null && item.m_shared.m_useDurability) __instance.DrainEquipedItemDurability(item, dt); } }
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateModifiers))]
    private static class Modifiers { private static void Postfix(Player __instance) { ItemDrop.ItemData item = Extra(__instance); if (item is null || Player.s_equipmentModifierSourceFields is null) return; for (int i = 0; i < __instance.m_equipmentModifierValues.Length; ++i) __instance.m_equipmentModifierValues[i] += (float)Player.s_equipmentModifierSourceFields[i].GetValue(item.m_shared); } }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight))]
    private static class EquipmentWeight { private static void Postfix(Humanoid __instance, ref float __result) { __result += Extra(__instance)?.m_shared.m_weight ?? 0f; } }
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
    private static class Eitr { private static void Postfix(Player __instance, ref float __result) { __result += Extra(__instance)?.m_shared.m_eitrRegenModifier ?? 0f; } }
}
