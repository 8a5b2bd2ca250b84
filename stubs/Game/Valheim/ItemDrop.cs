// Stand-in for the game's ItemDrop: an item lying in the world, its ItemData saved in its ZDO; with the nested
// ItemData (one stack of an item: amount, quality, wear, grid cell, custom data) and SharedData (what all items of
// a prefab share: name, type, stack size, weight, effects).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData);
        var prefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        s_instances.Add(this);
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    void OnDestroy() => s_instances.Remove(this);

    public bool CanPickup() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public void SetStack(int stack)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_itemData.m_stack = Math.Min(stack, m_itemData.m_shared.m_maxStackSize);
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        var pkg = new ZPackage();
        Inventory.WriteData(pkg, m_itemData.m_customData);
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("pickedUp", m_itemData.m_pickedUp);
        zdo.Set("data", pkg.GetBase64());
    }

    public void Load()
    {
        var zdo = m_nview.GetZDO();
        var item = m_itemData;
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        var data = zdo.GetString("data");
        if (data != "") Inventory.ReadData(new ZPackage(data), item.m_customData);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Trinket }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetNonStackedWeight() => m_shared.m_weight;
        /// <summary>
        /// Maximum durability here ignores quality, while in the game an item's maximum durability
        /// grows with its quality level.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];
        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable
            && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, Game.m_worldLevel, stackOverride);

        /// <summary>
        /// Only a few of the game's tooltip lines are built here; the game's tooltip also lists
        /// damage, armor and other stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showCrafter = true)
        {
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var text = new StringBuilder(item.m_shared.m_description);
            if (showCrafter && !crafting && item.m_crafterID != 0) text.Append("\nCrafted by: " + item.m_crafterName);
            if (!item.m_shared.m_teleportable) text.Append("\nNot teleportable");
            if (item.m_shared.m_maxStackSize > 1) text.Append($"\nStack: {stack}/{item.m_shared.m_maxStackSize}");
            text.Append($"\nWeight: {item.GetNonStackedWeight() * stack:0.0}");
            if (item.m_shared.m_maxQuality > 1) text.Append($"\nQuality: {qualityLevel}");
            if (item.m_shared.m_useDurability) text.Append($"\nDurability: {(crafting ? 100 : 100 * item.m_durability / item.GetMaxDurability()):0}%");
            if (item.m_worldLevel < worldLevel) text.Append($"\nWorld level: {item.m_worldLevel}");
            if (item.m_shared.m_equipStatusEffect != null) text.Append("\nEffect: " + item.m_shared.m_equipStatusEffect.m_name);
            if (item.m_shared.m_setStatusEffect != null) text.Append($"\nSet ({item.m_shared.m_setSize}): {item.m_shared.m_setStatusEffect.m_name}");
            return Localization.instance.Localize(text.ToString());
        }

        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_setSize, m_value, m_toolTier;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityDrain, m_movementModifier, m_eitrRegenModifier;
            public bool m_teleportable = true, m_useDurability, m_questItem;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
        }
    }
}
