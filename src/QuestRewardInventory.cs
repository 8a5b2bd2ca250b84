/*
 * Checks whether a set of reward items fits into the normal inventory rows and adds it only if all
 * of it fits. TryGrant plans top-ups of existing compatible stacks and new stacks in free cells,
 * tracking pending amounts so no stack's room is counted twice. It changes nothing until every
 * reward is placed, and Compatible decides which stacks may merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GearAndStorage;

internal static class QuestRewardInventory
{
    // Validate as one transaction. Starting with an oversized prefix could
    // otherwise grant part of an all-or-nothing reward before failing.
    internal static bool TryGrant(Inventory inventory, int normalRows, IEnumerable<ItemDrop.ItemData> rewards)
    {
        var additions = new List<ItemDrop.ItemData>();
        var increments = new Dictionary<ItemDrop.ItemData, int>();
        // Free cells in the normal rows only, collected row by row and handed to new stacks in
        // that order.
        var slots = new List<Vector2i>();
        int s = 0;
        for (int y = 0; y < normalRows; y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
                if (inventory.GetItemAt(x, y) == null) slots.Add(new Vector2i(x, y));
        // Stacks that may take top-ups lie inside the normal grid, are not equipped and have a
        // PlayerSlots tag below zero.
        var baseline = inventory.m_inventory.Where(i => i.m_gridPos.y >= 0 &&
            i.m_gridPos.y < normalRows && i.m_gridPos.x >= 0 &&
            i.m_gridPos.x < inventory.GetWidth() && PlayerSlots.Tag(i) < 0 &&
            !i.m_equipped).ToList();

        foreach (var source in rewards)
        {
            int remaining = source.m_stack;
            // New stacks planned for earlier rewards can also take later ones, so two rewards of
            // the same item can share one new stack.
            foreach (var existing in baseline.Concat(additions))
            {
                if (!Compatible(existing, source)) continue;
                increments.TryGetValue(existing, out int pending);
                // Room counts pending increments from earlier rewards. Example: a stack of 45 with
                // max 50 and 3 already pending can take 2 more.
                int amount = Math.Min(remaining,
                    Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack - pending));
                if (amount == 0) continue;
                increments[existing] = pending + amount;
                remaining -= amount;
                if (remaining == 0) break;
            }
            while (remaining > 0)
            {
                // Out of free cells: returns false before anything has been changed.
                if (s == slots.Count) return false;
                var clone = source.Clone();
                clone.m_gridPos = slots[s++];
                // Clamped to at least 1 so that a max stack size of 0 still reduces remaining.
                clone.m_stack = Math.Min(remaining, Math.Max(1, clone.m_shared.m_maxStackSize));
                additions.Add(clone);
                remaining -= clone.m_stack;
            }
        }
        // Applied only after every reward has found room.
        foreach (var increment in increments) increment.Key.m_stack += increment.Value;
        inventory.m_inventory.AddRange(additions);
        return true;
    }

    /// <summary>
    /// Merging needs a stackable target and matching prefab name, item name, quality, variant,
    /// world level, crafter ID and name, plus equal custom data compared key by key.
    /// </summary>
    private static bool Compatible(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_maxStackSize > 1 && a.m_dropPrefab != null && b.m_dropPrefab != null &&
        a.m_dropPrefab.name == b.m_dropPrefab.name && a.m_shared.m_name == b.m_shared.m_name &&
        a.m_quality == b.m_quality && a.m_variant == b.m_variant &&
        a.m_worldLevel == b.m_worldLevel && a.m_crafterID == b.m_crafterID &&
        a.m_crafterName == b.m_crafterName && a.m_customData.Count == b.m_customData.Count &&
        a.m_customData.All(p => b.m_customData.TryGetValue(p.Key, out string v) && v == p.Value);
}
