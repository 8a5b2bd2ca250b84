// Stand-in for the game's ItemStand (item stand, and a boss altar when it has a guardian power, granted on interact): the hung item is
// kept in the ZDO and every game shows it through SetVisualItem.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public bool m_canBeRemoved = true;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public StatusEffect m_guardianPower;
    public ZNetView m_nview;
    public string m_visualName = "";
    public int m_visualVariant, m_visualQuality;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string, int, int>("RPC_Attach", RPC_Attach);
        m_nview.Register("RPC_DropItem", RPC_DropItem);
        InvokeRepeating("UpdateVisual", 1f, 4f);
    }

    public bool HaveAttachment() => m_nview.IsValid() && GetAttachedItem() != "";
    public string GetAttachedItem() => m_nview.GetZDO().GetString(ZDOVars.s_item);

    public bool CanAttach(ItemDrop.ItemData item) =>
        item.m_dropPrefab != null && (m_supportedItems.Count == 0 || m_supportedItems.Exists(i => i.gameObject.name == item.m_dropPrefab.name));

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item)) return false;
        user.UnequipItem(item);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_Attach", item.m_dropPrefab.name, item.m_variant, item.m_quality);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        // The power is set at once in this stub, while the game plays activation effects and
        // grants it after a short delay.
        if (m_guardianPower != null && user is Player player) { player.SetGuardianPower(m_guardianPower.name); return true; }
        if (!m_canBeRemoved) return false;
        m_nview.InvokeRPC("RPC_DropItem");
        return true;
    }

    void RPC_Attach(long sender, string itemName, int variant, int quality)
    {
        if (!m_nview.IsOwner() || HaveAttachment()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_item, itemName);
        zdo.Set(ZDOVars.s_variant, variant);
        zdo.Set(ZDOVars.s_quality, quality);
        UpdateVisual();
    }

    void RPC_DropItem(long sender)
    {
        if (!m_nview.IsOwner() || !HaveAttachment()) return;
        var prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem());
        if (prefab != null)
        {
            var drop = Instantiate(prefab, transform.position + transform.forward, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_variant = m_nview.GetZDO().GetInt(ZDOVars.s_variant);
            drop.m_itemData.m_quality = m_nview.GetZDO().GetInt(ZDOVars.s_quality, 1);
            drop.Save();
        }
        m_nview.GetZDO().Set(ZDOVars.s_item, "");
        UpdateVisual();
    }

    void UpdateVisual()
    {
        if (m_nview.IsValid()) SetVisualItem(GetAttachedItem(), m_nview.GetZDO().GetInt(ZDOVars.s_variant), m_nview.GetZDO().GetInt(ZDOVars.s_quality, 1));
    }

    /// <summary>
    /// This only records the name, variant and quality, while the game also spawns the item's model
    /// on the stand.
    /// </summary>
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        if (m_visualName == itemName && m_visualVariant == variant && m_visualQuality == quality) return;
        m_visualName = itemName;
        m_visualVariant = variant;
        m_visualQuality = quality;
    }
}
