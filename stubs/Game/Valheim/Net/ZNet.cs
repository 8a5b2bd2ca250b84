// Stand-in for the game's connection layer: ZNet (server or client, peers, the PeerInfo handshake with its version
// check, errors, disconnects, world time), ZNetPeer and ZRpc (named peer RPCs carried as bytes by StandIn.Link).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }
    const string Version = "0.220.5";
    public static ZNet instance;
    public static ConnectionStatus m_connectionStatus;
    internal static bool m_isServer = true;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    long m_time;
    ZDOID m_characterID;

    void Awake() { instance = this; new ZDOMan(); new ZRoutedRpc(); }
    // A client tells the server which object is its character whenever that changes.
    void Update()
    {
        m_time += (long)(Time.deltaTime * TimeSpan.TicksPerSecond);
        var server = m_peers.Find(p => p.m_server);
        var player = Player.m_localPlayer;
        if (server == null || !server.IsReady() || player == null || player.GetZDOID() == m_characterID) return;
        m_characterID = player.GetZDOID();
        server.m_rpc.Invoke("CharacterID", m_characterID);
    }
    void OnDestroy() { foreach (var peer in m_peers.ToArray()) Disconnect(peer); }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public DateTime GetTime() => new DateTime(m_time);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZRpc GetServerRPC() => m_peers.Find(p => p.m_server)?.m_rpc;

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        peer.m_rpc.Register<ZPackage>("ZDOData", ZDOMan.instance.RPC_ZDOData);
        peer.m_rpc.Register<string>("SetGlobalKey", ZoneSystem.instance.RPC_SetGlobalKey);
        peer.m_rpc.Register<ZPackage>("GlobalKeys", ZoneSystem.instance.RPC_GlobalKeys);
    }

    internal void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(Version);
        pkg.Write(m_time);
        rpc.Invoke("PeerInfo", pkg);
    }

    // The client's info reaches the server, which accepts it and answers with its own; the answer connects the client.
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        if (pkg.ReadString() != Version)
        {
            if (IsServer()) rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
            else m_connectionStatus = ConnectionStatus.ErrorVersion;
            Disconnect(peer);
            return;
        }
        peer.m_ready = true;
        if (IsServer()) { SendPeerInfo(rpc); ZoneSystem.instance.SendGlobalKeys(rpc); return; }
        m_time = pkg.ReadLong();
        m_connectionStatus = ConnectionStatus.Connected;
    }

    void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Debug.Log("Got connection error msg " + m_connectionStatus);
        var peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        StandIn.Link.Close(peer);
        if (!peer.m_server) ZDOMan.instance.Release(peer);
        else if (m_connectionStatus == ConnectionStatus.Connecting || m_connectionStatus == ConnectionStatus.Connected)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }
}

public partial class ZNetPeer
{
    public readonly ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_server;
    internal bool m_ready;
    internal readonly Dictionary<ZDOID, (uint, uint)> known = new Dictionary<ZDOID, (uint, uint)>();
    internal ZNetPeer(bool server) => m_server = server;
    public bool IsReady() => m_ready;
}

public partial class ZRpc
{
    readonly Dictionary<int, Action<ZPackage>> methods = new Dictionary<int, Action<ZPackage>>();
    public void Register<T>(string name, Action<ZRpc, T> f) => methods[name.GetStableHashCode()] = p => f(this, p.Read<T>());
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var o in parameters) pkg.WriteObject(o);
        StandIn.Link.Send(this, pkg.GetArray());
    }
    internal void Receive(ZPackage pkg) { if (methods.TryGetValue(pkg.ReadInt(), out var method)) method(pkg); }
}
