/*
 * Re-equips gear left unequipped in its equipment slot. Queue records an item for its player when
 * its slot tag is a valid equipment slot and it is in the inventory but not worn. A later Tick
 * equips it once the player is not attacking, dodging or swimming off the ground. The pending set
 * is per player in a weak table and is dropped on death or while loading.
 */
using System.Collections.Generic; using System.Runtime.CompilerServices; using GearAndStorage.Core;
namespace GearAndStorage;
internal static class EquipmentRecovery
{
    private static readonly ConditionalWeakTable<Player, HashSet<ItemDrop.ItemData>> Pending = new();
    internal static void Clear(Player player) { Pending.Remove(player); }
    internal static void Queue(Inventory inventory, ItemDrop.ItemData item)
    {
        // Nothing is queued during loading, or for a dead or unknown player.
        if (item is null || !PlayerSlots.TryState(inventory, out PlayerSlots.State state)
            || state.Loading || state.Player.m_isLoading || state.Player.IsDead()) return;
        int slot = PlayerSlots.Tag(item);
        if (!LayoutPlanner.IsEquipment(slot) || !PlayerSlots.ValidSlot(item, slot)
            || !inventory.ContainsItem(item) || state.Player.IsItemEquiped(item)) return;
        Pending.GetValue(state.Player, _ => new HashSet<ItemDrop.ItemData>()).Add(item);
    }
    /// <summary>
    /// Every pending item is removed before it is checked, so an item that fails a check is dropped
    /// rather than retried.
    /// </summary>
    internal static void Tick(Player player)
    {
        if (!Pending.TryGetValue(player, out HashSet<ItemDrop.ItemData> items)) return;
        if (player.IsDead() || player.m_isLoading || PlayerSlots.Track(player).Loading) { Clear(player); return; }
        // Busy states return with the queue intact so a later tick retries.
        if (player.InAttack() || player.InDodge() || (player.IsSwimming() && !player.IsOnGround())) return;
        Inventory inventory = player.GetInventory();
        // Iterates over a copy because the set is modified inside the loop.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(items))
        {
            items.Remove(item);
            int slot = PlayerSlots.Tag(item);
            if (!inventory.ContainsItem(item) || !LayoutPlanner.IsEquipment(slot)
                || !PlayerSlots.ValidSlot(item, slot) || player.IsItemEquiped(item)) continue;
            Vector2i expected = PlayerSlots.Position(PlayerSlots.Track(player), slot);
            // Equips only if the item still sits at its slot's grid position and nothing else is
            // worn there.
            if (item.m_gridPos.x != expected.x || item.m_gridPos.y != expected.y || Worn(player, slot) is not null) continue;
            player.EquipItem(item, false);
        }
        if (items.Count == 0) Clear(player);
    }
    /// <summary>
    /// Maps a slot tag to the item currently worn there; the second utility slot is read from
    /// DualUtility and the pouch slot from CoinPouches.
    /// </summary>
    private static ItemDrop.ItemData Worn(Player player, int slot) => slot switch
    {
        PlayerSlots.Head => player.m_helmetItem,
        PlayerSlots.Chest => player.m_chestItem,
        PlayerSlots.Legs => player.m_legItem,
        PlayerSlots.Shoulders => player.m_shoulderItem,
        PlayerSlots.Utility => player.m_utilityItem,
        PlayerSlots.SecondUtility => DualUtility.Extra(player),
        PlayerSlots.PouchTag => CoinPouches.Equipped(player),
        PlayerSlots.Trinket => player.m_trinketItem,
        _ => null
    };
}
