/*
 * Arrange copies the input items and lets one item keep each valid equipment or quick slot. It
 * places the rest on a grid, at their stored cell or else in the first free cell, and lines
 * slotted items up in rows below that grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GearAndStorage.Core;

public sealed class LayoutItem { public int Id, X, Y; public bool Equipped; public int Slot = -1; }
public sealed class LayoutResult { public int NormalRows; public List<LayoutItem> Items = new(); }

public static class LayoutPlanner
{
    public const int EquipmentCount = 5;
    public const int SecondUtility = 11, Trinket = 12, Pouch = 13;

    /// <summary>
    /// Slots 0–4 plus 11, 12 and 13 count as equipment; slots 5–10 can only be quick slots.
    /// </summary>
    public static bool IsEquipment(int slot) => slot is >= 0 and < EquipmentCount || slot is SecondUtility or Trinket or Pouch;

    public static LayoutResult Arrange(IReadOnlyList<LayoutItem> items, int width, int requestedRows, int quickCount)
    {
        if (width < 7 || requestedRows < 1 || quickCount < 0 || quickCount > 6) throw new ArgumentOutOfRangeException();
        var result = new LayoutResult { NormalRows = requestedRows };
        var importedSlots = new HashSet<int>();
        var placeable = new List<LayoutItem>();

        // Equipped items come first, so they win a slot that several items claim; later claimants
        // drop into the grid.
        foreach (var source in items.OrderByDescending(x => x.Equipped)) {
            var item = new LayoutItem { Id = source.Id, X = source.X, Y = source.Y, Slot = source.Slot, Equipped = source.Equipped };
            // && binds tighter than ||, so the width check only restricts the pouch slot, 13,
            // which needs an eighth column.
            bool tagged = (item.Slot >= 0 && item.Slot < EquipmentCount + quickCount) || IsEquipment(item.Slot)
                && (item.Slot != Pouch || width >= 8);
            if (tagged && importedSlots.Add(item.Slot)) {
                result.Items.Add(item);
            } else {
                item.Slot = -1;
                placeable.Add(item);
            }
        }
        // Grows the grid to fit all loose items, so deferred items below never run past the last
        // row. For example, 15 items at width 7 need (15 + 6) / 7 = 3 rows.
        result.NormalRows = Math.Max(result.NormalRows, (placeable.Count + width - 1) / width);
        var occupied = new HashSet<long>();
        var deferred = new List<LayoutItem>();
        foreach (var item in placeable) {
            if (item.X >= 0 && item.X < width && item.Y >= 0 && item.Y < result.NormalRows && occupied.Add((long)item.Y * width + item.X)) result.Items.Add(item);
            else deferred.Add(item);
        }
        long cell = 0;
        foreach (var item in deferred) {
            while (occupied.Contains(cell)) cell++;
            occupied.Add(cell);
            item.X = (int)(cell % width);
            item.Y = (int)(cell / width);
            result.Items.Add(item);
        }
        foreach (var item in result.Items.Where(x => x.Slot >= 0)) {
            // Quick slots, non-equippable grid utility slots and equipment must not overlap.
            item.X = item.Slot == Pouch ? 7 : item.Slot == Trinket ? 6 : item.Slot == SecondUtility ? 5 : item.Slot < EquipmentCount ? item.Slot : item.Slot - EquipmentCount;
            // Equipment sits on the first row below the grid and quick slots on the second; quick
            // slot 5 lands at X 0.
            item.Y = result.NormalRows + (IsEquipment(item.Slot) ? 0 : 1);
        }
        return result;
    }
}
