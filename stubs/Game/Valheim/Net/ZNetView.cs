// Stand-in for the game's networked objects: ZNetView (a game object's ZDO and its object RPCs), ZRoutedRpc (object
// RPCs routed to a peer, the owner or everybody, through the server) and ZNetScene (the prefabs, and an object for each ZDO).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ZNetView : MonoBehaviour
{
    internal static ZDO initZDO;
    internal ZDO m_zdo;
    Dictionary<int, Action<long, ZPackage>> functions;

    // A new object gets a new ZDO owned by this game; an object made for a received ZDO takes that one.
    void Awake()
    {
        functions = new Dictionary<int, Action<long, ZPackage>>();
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        m_zdo = initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        initZDO = null;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => functions[name.GetStableHashCode()] = (sender, p) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = (sender, p) => f(sender, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        functions[name.GetStableHashCode()] = (sender, p) => f(sender, p.Read<T>(), p.Read<U>());
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        functions[name.GetStableHashCode()] = (sender, p) => f(sender, p.Read<T>(), p.Read<U>(), p.Read<V>());

    public void InvokeRPC(string method, params object[] parameters) { if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
    internal void HandleRoutedRPC(long sender, int method, ZPackage args) { if (functions.TryGetValue(method, out var f)) f(sender, args); }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    internal ZRoutedRpc() => instance = this;

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var o in parameters) args.WriteObject(o);
        var pkg = new ZPackage();
        pkg.Write(ZNet.GetUID()); pkg.Write(targetPeerID); pkg.Write(targetZDO); pkg.Write(methodName.GetStableHashCode()); pkg.Write(args);
        Route(pkg.GetArray(), null);
    }
    internal void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg.GetArray(), rpc);

    // A client passes what is not its own to the server; the server passes it to the target or to everybody else.
    static void Route(byte[] data, ZRpc from)
    {
        var pkg = new ZPackage(data);
        long sender = pkg.ReadLong(), target = pkg.ReadLong(), me = ZNet.GetUID();
        if (target != me)
            foreach (var peer in ZNet.instance.GetPeers().ToArray())
                if (peer.m_rpc != from && peer.IsReady() && (peer.m_server || target == Everybody || target == peer.m_uid))
                    peer.m_rpc.Invoke("RoutedRPC", new ZPackage(data));
        if (target != me && target != Everybody) return;
        var go = ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(pkg.ReadZDOID()));
        if (go != null) go.GetComponent<ZNetView>().HandleRoutedRPC(sender, pkg.ReadInt(), pkg.ReadPackage());
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // Objects this game owns keep their ZDO at their position.
    void Update()
    {
        foreach (var pair in m_instances) if (pair.Value && pair.Key.IsOwner()) pair.Key.SetPosition(pair.Value.transform.position);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;

    // The owner destroys the ZDO too, so the object goes in every game.
    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        Object.Destroy(go);
    }

    internal void CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return;
        ZNetView.initZDO = zdo;
        Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        ZNetView.initZDO = null;
    }

    internal void Unlink(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var view)) return;
        m_instances.Remove(zdo);
        view.m_zdo = null;
        Object.Destroy(view.gameObject);
    }
}
