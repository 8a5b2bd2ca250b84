// Stand-in for the game's Player: the local player's equipment modifiers and carry weight, known recipes, crafting
// and building requirements, placing pieces, skills, custom data and unique keys, and saving all of it to a ZPackage.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static FieldInfo[] s_equipmentModifierSourceFields = { typeof(ItemDrop.ItemData.SharedData).GetField("m_movementModifier") };
    public float[] m_equipmentModifierValues;
    public float m_maxCarryWeight = 300f;
    public bool m_isLoading, m_noPlacementCost;
    public Dictionary<string, string> m_customData;
    public Skills m_skills;
    Dictionary<string, string> m_uniqueKeys;
    HashSet<string> m_knownRecipes, m_knownMaterial;
    string m_playerName = "", m_guardianPower = "";
    Piece m_buildPiece;
    Vector3 m_placePoint;
    bool m_sitting, m_walk;

    protected override void Awake()
    {
        base.Awake();
        m_health = 25f;
        m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
        m_customData = new Dictionary<string, string>();
        m_uniqueKeys = new Dictionary<string, string>();
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        m_skills = new Skills();
        m_inventory.m_onChanged += () =>
        {
            if (m_isLoading) return;
            foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
            UpdateKnownRecipesList();
        };
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    void Update()
    {
        if (m_localPlayer != this) return;
        bool takeInput = TakeInput();
        UpdatePlacement(takeInput, Time.deltaTime);
        UpdateEquipment(Time.deltaTime);
        if (takeInput && ZInput.GetButtonDown("Sit")) Message(MessageHud.MessageType.TopLeft, (m_sitting = !m_sitting) ? "Sitting" : "Standing");
        if (takeInput && ZInput.GetButtonDown("ToggleWalk")) Message(MessageHud.MessageType.TopLeft, (m_walk = !m_walk) ? "Walk: on" : "Walk: off");
    }

    public static List<Player> GetAllPlayers() => s_players;
    public void SetLocalPlayer() => m_localPlayer = this;
    public void OnSpawned() => DropInvalidItems();
    /// <summary>
    /// The game's TakeInput also refuses input while the chat, console or a text input has focus;
    /// this one checks only death, the two fixed flags below and the two menus.
    /// </summary>
    public bool TakeInput() => !IsDead() && !InCutscene() && !IsTeleporting() && !InventoryGui.IsVisible() && !Menu.IsVisible();
    /// <summary>
    /// Both of these always return false in this stub, while the game's Player can report true
    /// during a teleport or its intro.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// The game's player death also leaves a tombstone with the inventory and lowers skills; here
    /// only the unequip and the message happen.
    /// </summary>
    public override void OnDeath()
    {
        UnequipDeathDropItems();
        Message(MessageHud.MessageType.Center, "You died");
    }

    public void UnequipDeathDropItems() { foreach (var item in Worn().ToList()) UnequipItem(item, false); }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerName = name;
        m_nview.GetZDO()?.Set(ZDOVars.s_playerID, playerID);
    }

    public long GetPlayerID() => m_nview.GetZDO()?.GetLong(ZDOVars.s_playerID) ?? 0L;
    public string GetPlayerName() => m_playerName;
    public void SetGuardianPower(string name) => m_guardianPower = name;
    public string GetGuardianPowerName() => m_guardianPower;
    /// <summary>
    /// The body is empty in this stub, while the game's Player drops any queued equip action for
    /// the item.
    /// </summary>
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    public override void SetupEquipment()
    {
        base.SetupEquipment();
        UpdateModifiers();
    }

    public void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
            m_equipmentModifierValues[i] = Worn().Sum(item => (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared));
    }

    public float GetEquipmentEitrRegenModifier() => Worn().Sum(i => i.m_shared.m_eitrRegenModifier);

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(ref limit);
        return limit;
    }

    public void SetInventorySize(int rows)
    {
        m_inventory.m_height = rows;
        m_inventory.Changed();
    }

    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeys[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeys.TryGetValue(key, out value);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public Skills GetSkills() => m_skills;

    static string Name(Piece.Requirement req) => req.m_resItem.m_itemData.m_shared.m_name;
    static bool FreeBuild(Piece piece) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

    public CraftingStation GetCurrentCraftingStation() => CraftingStation.GetCraftingStation(transform.position);

    /// <summary>
    /// m_minStationLevel is never checked here, whereas the game also requires the nearby station's
    /// level to reach the recipe's minimum.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        (discover || recipe.m_craftingStation == null || GetCurrentCraftingStation()?.m_name == recipe.m_craftingStation.m_name)
        && HaveRequirementItems(recipe, discover, qualityLevel, amount);

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) =>
        piece.m_resources.All(r => r.m_resItem == null || (discover ? m_knownMaterial.Contains(Name(r)) : m_inventory.CountItems(Name(r)) >= r.GetAmount(qualityLevel) * amount));

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        if (FreeBuild(piece)) return true;
        // IsKnown is treated like CanAlmostBuild, testing the inventory, whereas the game's
        // IsKnown mode tests the player's known materials.
        return piece.m_resources.All(r => r.m_resItem == null || r.m_amount <= 0
            || (mode == RequirementMode.CanBuild ? m_inventory.CountItems(Name(r)) >= r.m_amount : m_inventory.HaveItem(Name(r))));
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount)
    {
        foreach (var req in recipe.m_resources.Where(r => r.m_resItem != null))
        {
            amount = req.GetAmount(qualityLevel);
            if (inventory.CountItems(Name(req)) >= amount) return inventory.GetItem(Name(req));
        }
        amount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements.Where(r => r.m_resItem != null && r.GetAmount(qualityLevel) > 0))
            m_inventory.RemoveItem(Name(req), req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null).ToList())
            if (!m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && HaveRequirements(recipe, true, 0))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
                Message(MessageHud.MessageType.TopLeft, "New recipe: " + recipe.m_item.m_itemData.m_shared.m_name);
            }
    }

    // Building: the console aims a piece at a point; the next frame places it as the attack button would.
    public void SetPlacement(Piece piece, Vector3 point)
    {
        m_buildPiece = piece;
        m_placePoint = point;
    }

    public bool InPlaceMode() => m_buildPiece != null;

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !InPlaceMode()) return;
        TryPlacePiece(m_buildPiece);
        m_buildPiece = null;
    }

    public bool TryPlacePiece(Piece piece)
    {
        if (piece.m_craftingStation != null)
        {
            var station = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, m_placePoint);
            if (station == null) { Message(MessageHud.MessageType.Center, "Requires a " + piece.m_craftingStation.m_name + " in range"); return false; }
            station.ShowAreaMarker();
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        { Message(MessageHud.MessageType.Center, "Missing requirements"); return false; }
        Instantiate(piece.gameObject, m_placePoint, Quaternion.identity).GetComponent<Piece>().SetCreator(GetPlayerID());
        if (!m_noPlacementCost && !FreeBuild(piece)) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    /// <summary>
    /// The game's save also holds health, stamina, food and appearance; this one keeps only what is
    /// written here, and known materials are not saved at all.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        m_inventory.Save(pkg);
        m_skills.Save(pkg);
        pkg.Write(m_guardianPower);
        pkg.Write(m_knownRecipes.Count);
        foreach (var name in m_knownRecipes) pkg.Write(name);
        Inventory.WriteData(pkg, m_customData);
        Inventory.WriteData(pkg, m_uniqueKeys);
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        pkg.ReadInt();
        m_inventory.Load(pkg);
        m_skills.Load(pkg);
        m_guardianPower = pkg.ReadString();
        m_knownRecipes.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownRecipes.Add(pkg.ReadString());
        Inventory.ReadData(pkg, m_customData);
        Inventory.ReadData(pkg, m_uniqueKeys);
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList())
            if (!EquipItem(item, false)) item.m_equipped = false;
        m_isLoading = false;
        DropInvalidItems();
    }
}

// The player's save: name, id and the saved player data, kept in a file.
public class PlayerProfile
{
    readonly string m_filename;
    readonly string m_playerName;
    readonly long m_playerID;
    byte[] m_playerData;

    public PlayerProfile(string filename, string playerName, long playerID)
    {
        m_filename = filename;
        m_playerName = playerName;
        m_playerID = playerID;
        if (System.IO.File.Exists(filename)) m_playerData = System.IO.File.ReadAllBytes(filename);
    }

    public long GetPlayerID() => m_playerID;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public void Save()
    {
        if (m_playerData == null) return;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(m_filename));
        System.IO.File.WriteAllBytes(m_filename, m_playerData);
    }
}
