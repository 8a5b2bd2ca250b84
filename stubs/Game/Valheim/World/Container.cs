// Stand-in for the game's storage objects: Container (a chest, cart or ship hold whose inventory is saved in its ZDO),
// TombStone, Vagon (cart) and Ship.
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse, m_loading;
    public uint m_lastRevision = uint.MaxValue;
    public string m_lastDataString = "";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        m_piece = GetComponent<Piece>();
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }

    public void Update() => CheckForChanges();

    public void CheckForChanges()
    {
        if (!m_nview.IsValid()) return;
        Load();
        UpdateUseVisual();
    }

    public void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        var data = zdo.GetString(ZDOVars.s_items);
        if (data == "" || data == m_lastDataString) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        m_lastRevision = zdo.DataRevision;
        m_lastDataString = data;
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        UpdateUseVisual();
    }

    /// <summary>
    /// In this stub non-owners never read the flag back and no open-lid object is shown, unlike the
    /// game, which uses it for the chest's visuals.
    /// </summary>
    void UpdateUseVisual()
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, m_inUse ? 1 : 0);
    }

    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece == null || m_piece.GetCreator() == playerID;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID())) { player.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if ((IsInUse() || m_wagon != null && m_wagon.InUse()) && uid != ZNet.GetUID() || !CheckAccess(playerID)) { m_nview.InvokeRPC(uid, "OpenRespons", false); return; }
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

/// <summary>
/// The body is empty in this stub, while the game's TombStone holds a dead player's items.
/// </summary>
public class TombStone : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
    public Container m_container;
    public GameObject m_attachedObject;
    public bool InUse() => m_container != null && m_container.IsInUse() || m_attachedObject != null;

    /// <summary>
    /// This only toggles the reference, while the game fastens the cart to the character with a
    /// physics joint and checks that it is in reach.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_attachedObject = m_attachedObject == null ? character.gameObject : null;
        return true;
    }
}

public class Ship : MonoBehaviour
{
}
