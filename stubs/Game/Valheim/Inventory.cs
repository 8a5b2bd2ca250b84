// Stand-in for the game's Inventory: item stacks in the cells of a grid (adds fill matching stacks, then a free
// cell searched from the top or the bottom row), counts, removal, moves, weight, and saving to a ZPackage; and Vector2i.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x}, {y})";
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
    public void Changed(bool itemAdded = false, bool cheated = false) => m_onChanged?.Invoke();

    public int GetEmptySlots()
    {
        int free = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) free++;
        return free;
    }

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    // Gear for the hands and belt goes to the top row, everything else fills from the bottom.
    static bool TopFirst(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Utility => true,
        _ => false
    };

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int FindFreeStackSpace(string name, int worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= (stack <= 0 ? item.m_stack : stack);

    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var stack in m_inventory.Where(i => i != item && Stacks(i, item)))
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) break;
        }
        bool added = true;
        if (item.m_stack > 0 && !m_inventory.Contains(item))
        {
            var pos = FindEmptySlot(TopFirst(item));
            if (pos.x >= 0) { item.m_gridPos = pos; m_inventory.Add(item); }
            else added = false;
        }
        Changed(true, item.m_cheated);
        return added;
    }

    // Adds amount of item at the cell (x, y): onto a matching stack there, or into the empty cell (the item itself
    // when all of it moves, a copy otherwise); notify is false while loading.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify = true)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == item) return true;
        bool all = true;
        if (at != null)
        {
            if (!Stacks(at, item)) return false;
            int moved = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (moved <= 0) return false;
            at.m_stack += moved;
            item.m_stack -= moved;
            all = moved == amount;
        }
        else if (amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.Contains(item)) m_inventory.Add(item);
        }
        else
        {
            var part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
            item.m_stack -= amount;
        }
        if (notify) Changed(true, item.m_cheated);
        return all;
    }

    // The load path: a saved stack of a prefab, clamped to the prefab's stack size.
    bool AddItem(int prefabHash, int stack, float durability, int x, int y, bool equipped, int quality, int variant, long crafterID, string crafterName,
        Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(prefabHash);
        if (prefab == null) return false;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        return AddItem(item, item.m_stack, x, y, false);
    }

    // Adds stack of the prefab called name in full stacks; the last stack added, or null when something did not fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        ItemDrop.ItemData item = null;
        while (prefab != null && stack > 0)
        {
            item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = Game.m_worldLevel;
            item.m_pickedUp = pickedUp;
            stack -= item.m_stack;
            if (!AddItem(item)) return null;
        }
        return item;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab?.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));

    public bool ItemCheated(string itemName, int quality, bool matchWorldLevel) =>
        m_inventory.Any(i => i.m_cheated && Matches(i, itemName, quality, matchWorldLevel));

    public bool ItemCheated(Piece.Requirement[] resources, int quality, bool matchWorldLevel) =>
        resources.Any(r => r.m_resItem != null && r.GetAmount(quality) > 0 && ItemCheated(r.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel));

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount >= item.m_stack) return RemoveItem(item);
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        bool moved = AddItem(item, amount, x, y);
        if (item.m_stack <= 0 || fromInventory != this && ContainsItem(item)) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
        return moved;
    }

    // Moves the items of fromInventory whose name this inventory already holds; returns how many were moved.
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (var item in fromInventory.m_inventory.ToList())
        {
            if (item.m_equipped || !m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
            int before = item.m_stack;
            if (AddItem(item)) { fromInventory.m_inventory.Remove(item); moved += before; }
            else moved += before - item.m_stack;
        }
        fromInventory.Changed();
        if (message) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Stacked {moved} items");
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            WriteData(pkg, item.m_customData);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_cheated);
        }
    }

    public void Load(ZPackage pkg)
    {
        // This stub reads the leading format number and ignores it, so it always expects the full
        // field list. The game's Inventory decides which fields to read based on that number.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            ReadData(pkg, data);
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool(), cheated = pkg.ReadBool();
            if (name != "") AddItem(name.GetStableHashCode(), stack, durability, x, y, equipped, quality, variant, crafterID, crafterName, data, worldLevel, pickedUp, cheated);
        }
        Changed();
    }

    internal static void WriteData(ZPackage pkg, Dictionary<string, string> data)
    {
        pkg.Write(data.Count);
        foreach (var pair in data) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    internal static void ReadData(ZPackage pkg, Dictionary<string, string> data)
    {
        data.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string key = pkg.ReadString();
            data[key] = pkg.ReadString();
        }
    }
}
