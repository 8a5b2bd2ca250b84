// Stand-in for the game's InventoryGrid (one cell object per inventory cell with icon, amount, binding label,
// equipped and no-teleport marks and a tooltip; clicks go to m_onSelected/m_onRightClick), UITooltip (hovering
// shows a copy of the tooltip prefab) and UIDragHandler (a dragged item released over the object).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public class Element : MonoBehaviour
    {
        public bool m_used;
        public Image m_icon, m_equiped, m_noteleport;
        public TMP_Text m_amount;
        public UITooltip m_tooltip;
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public List<Element> m_elements = new List<Element>();
    Inventory m_inventory;
    int m_width, m_height;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (width != m_width || height != m_height)
        {
            foreach (var old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.name = "cell " + x + "," + y;
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2((x + .5f) * m_elementSpace, (-y - .5f) * m_elementSpace);
                    var binding = go.transform.Find("binding").GetComponent<TMP_Text>();
                    if (player && y == 0) binding.text = (x + 1).ToString(); else binding.enabled = false;
                    m_elements.Add(go.GetComponent<Element>());
                }
            m_width = width;
            m_height = height;
        }
        foreach (var element in m_elements) element.m_used = false;
        foreach (var item in m_inventory.GetAllItems())
        {
            var element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null) continue;
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            element.m_equiped.enabled = player && item.m_equipped;
            element.m_noteleport.enabled = !item.m_shared.m_teleportable;
            element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
        }
        foreach (var element in m_elements)
            if (!element.m_used)
            {
                element.m_icon.enabled = element.m_amount.enabled = element.m_equiped.enabled = element.m_noteleport.enabled = false;
                element.m_tooltip.Set("", "");
            }
    }

    public Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x < 0 || x >= width || index < 0 || index >= m_elements.Count ? null : m_elements[index];
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var itemAt = m_inventory.GetItemAt(pos.x, pos.y);
        if (itemAt == item) return true;
        if (itemAt != null && item.m_stack == amount && (itemAt.m_shared.m_name != item.m_shared.m_name || itemAt.m_quality != item.m_quality || itemAt.m_shared.m_maxStackSize == 1))
        {
            var from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, itemAt, itemAt.m_stack, from.x, from.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    internal bool Click(Vector2i pos, Modifier mod, bool right)
    {
        var element = m_inventory == null ? null : GetElement(pos.x, pos.y, m_inventory.GetWidth());
        if (element == null || !element.gameObject.activeInHierarchy) return false;
        var item = m_inventory.GetItemAt(pos.x, pos.y);
        if (right) m_onRightClick?.Invoke(this, item, pos); else m_onSelected?.Invoke(this, item, pos, mod);
        return true;
    }

    internal string Describe() => string.Join("\n", m_elements.Select(e => (e, binding: e.transform.Find("binding").GetComponent<TMP_Text>()))
        .Where(c => c.e.gameObject.activeInHierarchy && (c.e.m_used || c.binding.enabled && !int.TryParse(c.binding.text, out _)))
        .Select(c => c.e.gameObject.name + (c.e.transform.parent != m_gridRoot ? " panel" : "") + (c.binding.enabled ? " [" + c.binding.text + "]" : "")
            + (c.e.m_used ? " " + Localization.instance.Localize(c.e.m_tooltip.m_topic) + (c.e.m_amount.enabled ? " " + c.e.m_amount.text : "") : "")
            + (c.e.m_equiped.enabled ? " equipped" : "") + (c.e.m_noteleport.enabled ? " no-teleport" : "")));
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";
    static GameObject s_tooltip;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    /// <summary>
    /// Does not position the copy; the game places the tooltip beside the hovered object.
    /// </summary>
    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        if (m_tooltipPrefab == null || m_text == "") return;
        s_tooltip = Instantiate(m_tooltipPrefab, GetComponentInParent<Canvas>()?.transform);
        s_tooltip.SetActive(true);
        s_tooltip.transform.Find("Text").GetComponent<TMP_Text>().text = Localization.instance.Localize((m_topic == "" ? "" : m_topic + "\n") + m_text);
    }

    public static void HideTooltip()
    {
        if (s_tooltip) Destroy(s_tooltip);
    }
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onReleasedOn;

    internal void ReleasedOn() => m_onReleasedOn?.Invoke(this);
}
