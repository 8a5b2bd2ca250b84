// Stand-in for the game's ZoneSystem: the world's global keys, kept by the server and sent to every client.
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name)
    {
        if (ZNet.instance.IsServer()) RPC_SetGlobalKey(null, name);
        else ZNet.instance.GetServerRPC()?.Invoke("SetGlobalKey", name);
    }

    internal void RPC_SetGlobalKey(ZRpc rpc, string name)
    {
        if (!ZNet.instance.IsServer() || !m_globalKeys.Add(name)) return;
        foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) SendGlobalKeys(peer.m_rpc);
    }
    internal void SendGlobalKeys(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (var key in m_globalKeys) pkg.Write(key);
        rpc.Invoke("GlobalKeys", pkg);
    }
    internal void RPC_GlobalKeys(ZRpc rpc, ZPackage pkg)
    {
        m_globalKeys.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_globalKeys.Add(pkg.ReadString());
    }
}
