// Stand-in for the game's ObjectDB (a game's item prefabs by name and by shared data, and its recipes), Recipe,
// and Piece (a buildable object: its build requirements, the station it needs, and who built it).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>
    /// The game's CopyOtherDB also takes the other database's status effects, but this one copies
    /// only the item and recipe lists before rebuilding the lookups.
    /// </summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (var item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            m_itemByData[item.GetComponent<ItemDrop>().m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong("creator") ?? 0L;
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set("creator", uid);
    public string FreeBuildKey() => "NoBuildCost";
}
