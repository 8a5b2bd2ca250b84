// Stand-in for the game's Smelter (smelter, charcoal kiln, windmill, spinning wheel, eitr refinery): the owner turns
// queued ore into output over time, burning fuel when the machine takes any; fuel, queue and timers live in the ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 10, m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack = true;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        bool fuel = m_fuelItem != null && name == m_fuelItem.gameObject.name;
        if (fuel ? GetFuel() > m_maxFuel - 1 : !IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        if (fuel) m_nview.InvokeRPC("RPC_AddFuel"); else m_nview.InvokeRPC("RPC_AddOre", name);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetProcessedQueueSize() <= 0) return false;
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner() && IsItemAllowed(name)) QueueOre(name, false);
    }

    void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) SetFuel(GetFuel() + 1f);
    }

    void RPC_EmptyProcessed(long sender)
    {
        if (m_nview.IsOwner()) SpawnProcessed();
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from.gameObject.name == itemName);
    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public int GetProcessedQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_spawnAmount);
    string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";

    public void QueueOre(string name, bool cheated)
    {
        int size = GetQueueSize();
        m_nview.GetZDO().Set("item" + size, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, size + 1);
    }

    void RemoveOneOre()
    {
        var zdo = m_nview.GetZDO();
        int size = GetQueueSize();
        for (int i = 0; i < size; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1)));
        zdo.Set(ZDOVars.s_queued, size - 1);
    }

    public void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        var time = Mathf.Min(zdo.GetFloat(ZDOVars.s_accTime) + (float)Machines.Elapsed(zdo), 3600f);
        // Each second of elapsed time adds one second to the bake timer, with no roof, smoke or
        // windmill-power check, unlike the game, where a machine that needs a roof stops without
        // one and a windmill's progress scales with its power output.
        for (; time >= 1f; time -= 1f)
        {
            var ore = GetQueuedOre();
            if (ore == "" || m_maxFuel > 0 && GetFuel() <= 0f) continue;
            if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - m_fuelPerProduct / m_secPerProduct));
            var bake = zdo.GetFloat(ZDOVars.s_bakeTimer) + 1f;
            if (bake >= m_secPerProduct) { bake = 0f; RemoveOneOre(); QueueProcessed(ore); }
            zdo.Set(ZDOVars.s_bakeTimer, bake);
        }
        if (GetQueuedOre() == "" || m_maxFuel > 0 && GetFuel() <= 0f) SpawnProcessed();
        zdo.Set(ZDOVars.s_accTime, time);
    }

    void QueueProcessed(string ore)
    {
        if (!m_spawnStack) { Spawn(ore, 1); return; }
        var zdo = m_nview.GetZDO();
        var queued = zdo.GetString(ZDOVars.s_spawnOre);
        if (queued != "" && queued != ore) SpawnProcessed();
        int amount = (queued == ore ? zdo.GetInt(ZDOVars.s_spawnAmount) : 0) + 1;
        if (amount >= GetItemConversion(ore).m_to.m_itemData.m_shared.m_maxStackSize) { Spawn(ore, amount); amount = 0; }
        zdo.Set(ZDOVars.s_spawnOre, amount > 0 ? ore : "");
        zdo.Set(ZDOVars.s_spawnAmount, amount);
    }

    public void SpawnProcessed()
    {
        var zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (amount <= 0) return;
        Spawn(zdo.GetString(ZDOVars.s_spawnOre), amount);
        zdo.Set(ZDOVars.s_spawnOre, "");
        zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    void Spawn(string ore, int stack)
    {
        var conversion = GetItemConversion(ore);
        if (conversion == null) return;
        // No produce effect is played here, unlike the game's smelter, which plays one at each
        // spawn.
        var drop = Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
        drop.Save();
    }
}
