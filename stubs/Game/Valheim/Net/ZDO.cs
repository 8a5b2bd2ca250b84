// Stand-in for the game's networked object data: ZDOID, ZDO (owner, prefab, position and keyed values with revisions),
// ZDOVars (the value keys) and ZDOMan (every ZDO of the world, sent to the other game when its revisions grew).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    static readonly Type[] kinds = { typeof(int), typeof(float), typeof(long), typeof(string) };
    public ZDOID m_uid;
    long owner;
    internal int prefab;
    internal Vector3 position;
    Dictionary<int, object> values = new Dictionary<int, object>();
    public uint DataRevision { get; private set; }
    internal uint OwnerRevision;

    internal ZDO(ZDOID id, long owner) { m_uid = id; this.owner = owner; }
    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (owner != uid) { owner = uid; OwnerRevision++; } }
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) { if (position != pos) { position = pos; DataRevision++; } }

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value ?? "");
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;

    void Put(int hash, object value)
    {
        if (values.TryGetValue(hash, out var old) && Equals(old, value)) return;
        values[hash] = value;
        DataRevision++;
    }
    T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    internal void Write(ZPackage p)
    {
        p.Write(m_uid); p.Write(owner); p.Write(OwnerRevision); p.Write(DataRevision); p.Write(prefab); p.Write(position);
        p.Write(values.Count);
        foreach (var pair in values) { p.Write(pair.Key); p.Write(Array.IndexOf(kinds, pair.Value.GetType())); p.WriteObject(pair.Value); }
    }
    internal static ZDO Read(ZPackage p)
    {
        var zdo = new ZDO(p.ReadZDOID(), p.ReadLong()) { OwnerRevision = p.ReadUInt(), DataRevision = p.ReadUInt(), prefab = p.ReadInt(), position = p.ReadVector3() };
        for (int n = p.ReadInt(); n > 0; n--)
        {
            int hash = p.ReadInt();
            zdo.values[hash] = p.Read(kinds[p.ReadInt()]);
        }
        return zdo;
    }
    // Takes the newer owner and the newer data of a copy received from the other game; true when the data changed.
    internal bool Apply(ZDO from)
    {
        if (from.OwnerRevision > OwnerRevision) { owner = from.owner; OwnerRevision = from.OwnerRevision; }
        if (from.DataRevision <= DataRevision) return false;
        values = from.values; position = from.position; DataRevision = from.DataRevision;
        return true;
    }
}

public static partial class ZDOVars
{
    public static readonly int
        s_accTime = "accTime".GetStableHashCode(),
        s_bakeTimer = "bakeTimer".GetStableHashCode(),
        s_content = "content".GetStableHashCode(),
        s_enabled = "enabled".GetStableHashCode(),
        s_fuel = "fuel".GetStableHashCode(),
        s_inUse = "inUse".GetStableHashCode(),
        s_item = "item".GetStableHashCode(),
        s_items = "items".GetStableHashCode(),
        s_level = "level".GetStableHashCode(),
        s_owner = "owner".GetStableHashCode(),
        s_ownerName = "ownerName".GetStableHashCode(),
        s_permitted = "permitted".GetStableHashCode(),
        s_playerID = "playerID".GetStableHashCode(),
        s_product = "product".GetStableHashCode(),
        s_quality = "quality".GetStableHashCode(),
        s_queued = "queued".GetStableHashCode(),
        s_spawnAmount = "spawnAmount".GetStableHashCode(),
        s_spawnOre = "spawnOre".GetStableHashCode(),
        s_startTime = "startTime".GetStableHashCode(),
        s_variant = "variant".GetStableHashCode();
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    internal static long m_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDOID> destroyed = new List<ZDOID>();
    uint nextId;

    internal ZDOMan() => instance = this;
    public static long GetSessionID() => m_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++nextId), m_sessionID) { prefab = prefabHash, position = position };
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo.IsOwner()) Remove(zdo); }
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        var peer = ZNet.instance.GetPeer(peerID);
        var zdo = GetZDO(id);
        if (peer != null && zdo != null) Send(peer, new[] { zdo }, new ZDOID[0]);
    }

    void Remove(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        destroyed.Add(zdo.m_uid);
        ZNetScene.instance.Unlink(zdo);
    }
    // End of a frame: each ready peer gets the ZDOs it has not seen in their current revisions, and the destroyed ones.
    internal void Update()
    {
        // Every changed ZDO goes to every ready peer each frame here, unlike the game, which sends
        // only those in the peer's area and in limited batches.
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady())
                Send(peer, m_objectsByID.Values.Where(z => !peer.known.TryGetValue(z.m_uid, out var seen) || seen != (z.DataRevision, z.OwnerRevision)).ToList(), destroyed);
        destroyed.Clear();
    }
    void Send(ZNetPeer peer, ICollection<ZDO> zdos, ICollection<ZDOID> gone)
    {
        if (zdos.Count + gone.Count == 0) return;
        var p = new ZPackage();
        p.Write(gone.Count);
        foreach (var id in gone) p.Write(id);
        p.Write(zdos.Count);
        foreach (var zdo in zdos) { zdo.Write(p); peer.known[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision); }
        peer.m_rpc.Invoke("ZDOData", p);
    }
    internal void RPC_ZDOData(ZRpc rpc, ZPackage p)
    {
        var peer = ZNet.instance.GetPeer(rpc);
        for (int n = p.ReadInt(); n > 0; n--) { var zdo = GetZDO(p.ReadZDOID()); if (zdo != null) Remove(zdo); }
        for (int n = p.ReadInt(); n > 0; n--)
        {
            var from = ZDO.Read(p);
            if (peer != null) peer.known[from.m_uid] = (from.DataRevision, from.OwnerRevision);
            var zdo = GetZDO(from.m_uid);
            if (zdo == null)
            {
                // Objects an earlier session with this uid made keep their ids; new ones continue after them.
                if (from.m_uid.UserID == m_sessionID) nextId = Math.Max(nextId, from.m_uid.ID);
                m_objectsByID.Add(from.m_uid, from);
                ZNetScene.instance.CreateObject(from);
            }
            else if (zdo.Apply(from) && !zdo.IsOwner()) { var go = ZNetScene.instance.FindInstance(zdo); if (go != null) go.transform.position = zdo.GetPosition(); }
        }
    }
    // A client that left: its character goes, the rest of what it owned passes to this game.
    internal void Release(ZNetPeer peer)
    {
        foreach (var zdo in m_objectsByID.Values.Where(z => z.GetOwner() == peer.m_uid).ToList())
            if (zdo.m_uid == peer.m_characterID) Remove(zdo); else zdo.SetOwner(m_sessionID);
    }
}
