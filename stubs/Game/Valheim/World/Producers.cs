// Stand-in for the game's other producing machines: Fermenter, CookingStation (cooking station, oven) and
// SapCollector. The owner advances each by the world time kept in its ZDO; finished output drops at the machine.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class Machines
{
    internal static double Elapsed(ZDO zdo)
    {
        var now = ZNet.instance.GetTime();
        var last = new DateTime(zdo.GetLong(ZDOVars.s_startTime, now.Ticks));
        zdo.Set(ZDOVars.s_startTime, now.Ticks);
        return (now - last).TotalSeconds;
    }
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public int m_producedItems = 4;
    }
    /// <summary>
    /// There is no Exposed status and no cover check in this stub, while the game's Fermenter only
    /// ferments under a roof.
    /// </summary>
    public enum Status { Empty, Fermenting, Ready }

    public float m_fermentationDuration = 60f, m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    public string m_delayedTapItem = "";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating("SlowUpdate", 2f, 2f);
    }

    void SlowUpdate() { }

    public string GetContent() => m_nview.GetZDO().GetString(ZDOVars.s_content);

    public double GetFermentationTime()
    {
        var start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus() => GetContent() == "" ? Status.Empty : GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from.gameObject.name == itemName);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready || !PrivateArea.CheckAccess(transform.position)) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (GetStatus() != Status.Empty || GetItemConversion(name) == null || !PrivateArea.CheckAccess(transform.position)) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetItemConversion(name) == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        m_delayedTapItem = GetContent();
        Invoke("DelayedTap", m_tapDelay);
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
    }

    void DelayedTap()
    {
        var conversion = GetItemConversion(m_delayedTapItem);
        if (conversion == null) return;
        for (int i = 0; i < conversion.m_producedItems; i++) Instantiate(conversion.m_to.gameObject, m_outputPoint.position, Quaternion.identity);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }
    public enum Status { NotDone, Done, Burnt }

    public bool m_recordCrafter;
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string, string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    /// <summary>
    /// Slots cook here with no fire beneath them and no fuel, whereas the game's stations need a
    /// fire, and ovens need fuel.
    /// </summary>
    public void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var delta = (float)Machines.Elapsed(m_nview.GetZDO());
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var itemName, out var cookedTime, out var status, out var crafter);
            if (itemName == "" || itemName == m_overCookedItem.name) continue;
            var conversion = GetItemConversion(itemName);
            if (conversion == null) { SetSlot(i, "", 0f, Status.NotDone, ""); continue; }
            cookedTime += delta;
            if (cookedTime > conversion.m_cookTime * 2f) SetSlot(i, m_overCookedItem.name, cookedTime, Status.Burnt, crafter);
            else if (cookedTime > conversion.m_cookTime && itemName == conversion.m_from.name) SetSlot(i, conversion.m_to.name, cookedTime, Status.Done, crafter);
            else SetSlot(i, itemName, cookedTime, status, crafter);
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out string crafterName)
    {
        var zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slottime" + slot);
        status = (Status)zdo.GetInt("slotstatus" + slot);
        crafterName = zdo.GetString("slotcrafter" + slot);
    }

    void SetSlot(int slot, string itemName, float cookedTime, Status status, string crafterName)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slottime" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set("slotcrafter" + slot, crafterName);
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from.name == itemName || c.m_to.name == itemName);

    public bool IsItemDone(string itemName)
    {
        if (itemName == m_overCookedItem.name) return true;
        return GetItemConversion(itemName)?.m_to.name == itemName;
    }

    int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) if (m_nview.GetZDO().GetString("slot" + i) == "") return i;
        return -1;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (!IsItemDone(m_nview.GetZDO().GetString("slot" + i))) continue;
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (GetFreeSlot() < 0 || m_conversion.Find(c => c.m_from.name == name) == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", name, m_recordCrafter && user is Player player ? player.GetPlayerName() : "");
        return true;
    }

    void RPC_AddItem(long sender, string itemName, string crafterName)
    {
        int slot = GetFreeSlot();
        if (m_nview.IsOwner() && slot >= 0 && GetItemConversion(itemName) != null) SetSlot(slot, itemName, 0f, Status.NotDone, crafterName);
    }

    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            GetSlot(i, out var itemName, out _, out _, out var crafter);
            if (itemName == "" || !IsItemDone(itemName)) continue;
            SpawnItem(itemName, i, userPoint, crafter);
            SetSlot(i, "", 0f, Status.NotDone, "");
            amount--;
        }
    }

    void SpawnItem(string name, int slot, Vector3 userPoint, string crafterName)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return;
        var position = m_slots[slot].position;
        var away = userPoint - position;
        away.y = 0f;
        if (away.magnitude > 0f) position += away * (0.5f / away.magnitude);
        var drop = Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
        if (crafterName == "") return;
        drop.m_itemData.m_crafterName = crafterName;
        drop.Save();
    }
}

public class SapCollector : MonoBehaviour
{
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 4;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateTick", 1f, 5f);
    }

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    /// <summary>
    /// This never checks that the collector is fastened to the root it taps, which the game
    /// requires before any sap builds up.
    /// </summary>
    public void UpdateTick()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        var product = zdo.GetFloat(ZDOVars.s_product) + (float)Machines.Elapsed(zdo);
        if (product > m_secPerUnit)
        {
            zdo.Set(ZDOVars.s_level, Mathf.Clamp(GetLevel() + (int)(product / m_secPerUnit), 0, m_maxLevel));
            product = 0f;
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetLevel() <= 0 || !PrivateArea.CheckAccess(transform.position)) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (level <= 0) return;
        for (int i = 0; i < level; i++)
        {
            var drop = Instantiate(m_spawnItem.gameObject, m_spawnPoint.position, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = Game.instance.ScaleDrops(drop.m_itemData, 1);
            drop.Save();
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }
}
