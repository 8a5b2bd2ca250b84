// Stand-in for the game's PrivateArea (guard stone / ward): an enabled ward keeps everyone but its creator and the
// players it permits from the area within its radius. State lives in the ZDO.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_piece = GetComponent<Piece>();
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long>("TogglePermitted", RPC_TogglePermitted);
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabledByDefault);

    public bool IsInside(Vector3 point, float radius)
    {
        float dx = transform.position.x - point.x, dz = transform.position.z - point.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    public List<long> GetPermittedPlayers()
    {
        var zdo = m_nview.GetZDO();
        var list = new List<long>();
        for (int i = 0, n = zdo.GetInt(ZDOVars.s_permitted); i < n; i++) list.Add(zdo.GetLong("pu_id" + i));
        return list;
    }

    public bool IsPermitted(long playerID) => GetPermittedPlayers().Contains(playerID);

    public bool HaveLocalAccess()
    {
        var id = Game.instance.GetPlayerProfile().GetPlayerID();
        return m_piece.GetCreator() == id || IsPermitted(id);
    }

    /// <summary>
    /// flash is ignored in this stub, while the game flashes the blocking ward and shows a message
    /// when access is denied.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool access = false, blocked = false;
        foreach (var area in m_allAreas)
        {
            if (!area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.HaveLocalAccess()) access = true;
            else if (wardCheck) return false;
            else blocked = true;
        }
        return access || !blocked;
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        m_nview.InvokeRPC(m_piece.GetCreator() == player.GetPlayerID() ? "ToggleEnabled" : "TogglePermitted", player.GetPlayerID());
        return true;
    }

    void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (m_nview.IsOwner() && m_piece.GetCreator() == playerID) m_nview.GetZDO().Set(ZDOVars.s_enabled, !IsEnabled());
    }

    void RPC_TogglePermitted(long uid, long playerID)
    {
        if (!m_nview.IsOwner() || IsEnabled()) return;
        var list = GetPermittedPlayers();
        if (!list.Remove(playerID)) list.Add(playerID);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_permitted, list.Count);
        // Only player ids are stored in this stub, while the game keeps each permitted player's
        // name beside the id.
        for (int i = 0; i < list.Count; i++) zdo.Set("pu_id" + i, list[i]);
    }
}
