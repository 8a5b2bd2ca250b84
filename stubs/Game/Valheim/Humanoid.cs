// Stand-in for the game's Humanoid: a character with an inventory and worn items (a slot per item type, their
// status effects and set bonuses, durability drain), who picks up, drops and uses items.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_equipmentStatusEffects = new HashSet<StatusEffect>();
    }

    public Inventory GetInventory() => m_inventory;

    protected IEnumerable<ItemDrop.ItemData> Worn() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    ref ItemDrop.ItemData Slot(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket: return ref m_trinketItem;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Bow: return ref m_leftItem;
            default: return ref m_rightItem;
        }
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || !item.IsEquipable() || IsDead()) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        ref var slot = ref Slot(item);
        UnequipItem(slot, triggerEquipEffects);
        slot = item;
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    /// <summary>
    /// This stub ignores triggerEquipEffects, so no unequip effects ever play. The game's Humanoid
    /// creates them when the flag is true.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref var slot = ref Slot(item);
        if (slot == item) slot = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Slot(item) == item;

    public void UnequipAllItems() { foreach (var item in Worn().ToList()) UnequipItem(item, false); }

    public virtual void SetupEquipment() => UpdateEquipmentStatusEffects();

    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (var item in Worn())
        {
            if (item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
            if (HaveSetEffect(item)) wanted.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (var effect in m_equipmentStatusEffects.Where(e => !wanted.Contains(e))) m_seman.RemoveStatusEffect(effect.NameHash());
        foreach (var effect in wanted.Where(e => !m_equipmentStatusEffects.Contains(e))) m_seman.AddStatusEffect(effect);
        m_equipmentStatusEffects = wanted;
    }

    public bool HaveSetEffect(ItemDrop.ItemData item) => item != null && item.m_shared.m_setStatusEffect != null && item.m_shared.m_setName != ""
        && item.m_shared.m_setSize > 1 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize;

    public int GetSetCount(string setName) => Worn().Count(i => i.m_shared.m_setName == setName);

    public float GetEquipmentWeight() => Worn().Sum(i => i.m_shared.m_weight);

    public void UpdateEquipment(float dt)
    {
        foreach (var item in Worn().ToList())
            if (item.m_shared.m_useDurability) DrainEquipedItemDurability(item, dt);
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability = Math.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
        if (item.m_durability > 0f) return;
        Message(MessageHud.MessageType.TopLeft, item.m_shared.m_name + " broke");
        UnequipItem(item, false);
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item.m_shared.m_questItem || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        UnequipItem(item, false);
        if (ItemDrop.DropItem(item, amount, transform.position + transform.forward, transform.rotation) == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }

    // Drops what lies outside the grid or shares a cell with another item.
    public void DropInvalidItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToList())
        {
            var at = item.m_gridPos;
            if (at.x < 0 || at.y < 0 || at.x >= m_inventory.GetWidth() || at.y >= m_inventory.GetHeight() || m_inventory.GetItemAt(at.x, at.y) != item)
                DropItem(m_inventory, item, item.m_stack);
        }
    }

    /// <summary>
    /// In this stub a consumable is only removed one at a time, with no food or status effect
    /// applied, and fromInventoryGui is ignored. In the game, eating a consumable adds its effects
    /// to the character.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) inventory.RemoveItem(item, 1);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || IsDead()) return false;
        if (!drop.CanPickup()) drop.m_nview.ClaimOwnership();
        var item = drop.m_itemData;
        int before = item.m_stack;
        bool all = m_inventory.AddItem(item);
        int taken = all ? before : before - item.m_stack;
        if (taken <= 0) { Message(MessageHud.MessageType.Center, "No room"); return false; }
        Message(MessageHud.MessageType.TopLeft, "Picked up " + item.m_shared.m_name, taken, item.GetIcon());
        if (all) ZNetScene.instance.Destroy(go);
        else drop.SetStack(item.m_stack);
        return true;
    }
}
