// Stand-in for Valheim's ZDO, ZDOID, ZDOMan and ZDOVars (the networked world objects, their syncing and the world file).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID && Equals((ZDOID)other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public partial class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Persistent { get; set; }

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }

    public long GetOwner() { return m_owner; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        T old;
        if (map.TryGetValue(hash, out old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }

    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue)
    {
        T v;
        return map.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public void Set(int hash, float value) { Put(m_floats, hash, value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { Put(m_ints, hash, value); }
    public void Set(int hash, long value) { Put(m_longs, hash, value); }
    public void Set(int hash, bool value) { Put(m_ints, hash, value ? 1 : 0); }
    public void Set(int hash, string value) { Put(m_strings, hash, value); }
    public void Set(int hash, Vector3 value) { Put(m_vec3, hash, value); }
    public void Set(int hash, byte[] bytes) { m_bytes[hash] = bytes; DataRevision++; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] bytes) { Set(name.GetStableHashCode(), bytes); }

    public float GetFloat(int hash, float defaultValue = 0f) { return Take(m_floats, hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Take(m_ints, hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Take(m_longs, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Take(m_ints, hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(int hash, string defaultValue = "") { return Take(m_strings, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Take(m_vec3, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Take(m_bytes, hash, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }

    // Everything the object holds, in the order Deserialize reads it back.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_owner);
        pkg.Write((int)OwnerRevision);
        pkg.Write(DataRevision);
        pkg.Write(Persistent);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count); foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_bytes.Count); foreach (var kv in m_bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? new byte[0]); }
    }

    // Reads what Serialize wrote (after the id); takes the owner and the data only where they are newer
    // (all of it for a new ZDO). Returns the sender's revisions.
    internal long Deserialize(ZPackage pkg, bool fresh)
    {
        long owner = pkg.ReadLong();
        ushort ownerRev = (ushort)pkg.ReadInt();
        uint dataRev = pkg.ReadUInt();
        bool persistent = pkg.ReadBool();
        int prefab = pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        Quaternion rot = pkg.ReadQuaternion();
        bool takeOwner = fresh || ownerRev > OwnerRevision, takeData = fresh || dataRev > DataRevision;
        if (takeOwner) { m_owner = owner; OwnerRevision = ownerRev; }
        if (takeData)
        {
            DataRevision = dataRev; Persistent = persistent; m_prefab = prefab; m_position = pos; m_rotation = rot;
            m_floats.Clear(); m_ints.Clear(); m_longs.Clear(); m_strings.Clear(); m_vec3.Clear(); m_bytes.Clear();
        }
        int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); float v = pkg.ReadSingle(); if (takeData) m_floats[k] = v; }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); int v = pkg.ReadInt(); if (takeData) m_ints[k] = v; }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); long v = pkg.ReadLong(); if (takeData) m_longs[k] = v; }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); string v = pkg.ReadString(); if (takeData) m_strings[k] = v; }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); Vector3 v = pkg.ReadVector3(); if (takeData) m_vec3[k] = v; }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); byte[] v = pkg.ReadByteArray(); if (takeData) m_bytes[k] = v; }
        return Revisions(ownerRev, dataRev);
    }

    internal static long Revisions(ushort ownerRev, uint dataRev) { return ((long)ownerRev << 32) | dataRev; }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    private readonly Dictionary<ZNetPeer, PeerSync> m_peers = new Dictionary<ZNetPeer, PeerSync>();
    internal readonly List<ZDO> m_arrived = new List<ZDO>();
    private uint m_nextUid = 1;
    private float m_sendTimer;
    /// <summary>How far around a player the server sends objects (the zones loaded around it).</summary>
    public static float ActiveArea = 1000f;

    // What a peer has of each ZDO (owner and data revisions), and the ZDOs it still has to be told are gone.
    private sealed class PeerSync
    {
        public readonly Dictionary<ZDOID, long> m_known = new Dictionary<ZDOID, long>();
        public readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    }

    public ZDOMan()
    {
        instance = this;
        System.Random rnd = new System.Random();
        s_sessionID = ((long)rnd.Next(1, int.MaxValue) << 20) ^ rnd.Next(1, 1 << 20);
    }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo) { Forget(zdo.m_uid, null); }

    private void Forget(ZDOID id, ZNetPeer from)
    {
        if (!m_objectsByID.Remove(id)) return;
        m_deadZDOs.Add(id);
        foreach (KeyValuePair<ZNetPeer, PeerSync> kv in m_peers)
        {
            kv.Value.m_known.Remove(id);
            if (kv.Key != from) kv.Value.m_destroyed.Add(id);
        }
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers[peer] = new PeerSync();
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    // The server keeps the world of a player who left: their objects are left without an owner; their character goes.
    internal void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (!ZNet.instance.IsServer()) return;
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            if (zdo.GetOwner() != peer.m_uid) continue;
            if (zdo.m_uid == peer.m_characterID) DestroyZDO(zdo);
            else zdo.SetOwner(0L);
        }
    }

    // The server's world file: its persistent objects, saved when it leaves the world and read back when it starts
    // (without an owner, as a left player's are, till a player near them takes them up).
    internal void SaveWorld(string file)
    {
        ZPackage pkg = new ZPackage();
        List<ZDO> kept = new List<ZDO>(m_objectsByID.Values).FindAll(z => z.Persistent);
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept) zdo.Serialize(pkg);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        System.IO.File.WriteAllBytes(file, pkg.GetArray());
    }

    internal void LoadWorld(string file)
    {
        if (!System.IO.File.Exists(file)) return;
        ZPackage pkg = new ZPackage(System.IO.File.ReadAllBytes(file));
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDO zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
            zdo.Deserialize(pkg, true);
            zdo.SetOwner(0L);
            m_objectsByID[zdo.m_uid] = zdo;
            m_arrived.Add(zdo);
        }
    }

    // An object without an owner is taken by the game of the nearest player in whose area it lies (the host's own too).
    private void TakeUp(ZDO zdo)
    {
        long best = 0L;
        // A flat distance of ActiveArea stands in here for the game's zone grid, where ownership
        // and sending follow the zones around each player.
        float dist = ActiveArea;
        if (Player.m_localPlayer != null && Vector3.Distance(zdo.GetPosition(), Player.m_localPlayer.transform.position) <= dist)
        { best = s_sessionID; dist = Vector3.Distance(zdo.GetPosition(), Player.m_localPlayer.transform.position); }
        foreach (ZNetPeer peer in m_peers.Keys)
            if (peer.IsReady() && Vector3.Distance(zdo.GetPosition(), peer.m_refPos) < dist) { best = peer.m_uid; dist = Vector3.Distance(zdo.GetPosition(), peer.m_refPos); }
        if (best != 0L) zdo.SetOwner(best);
    }

    // Sends each peer the ZDOs that changed since it last had them (20 times a second); the server first hands out
    // the objects without an owner.
    internal void Update(float dt)
    {
        if ((m_sendTimer += dt) < 0.05f) return;
        m_sendTimer = 0f;
        if (ZNet.instance.IsServer()) foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetOwner() == 0L) TakeUp(zdo);
        foreach (KeyValuePair<ZNetPeer, PeerSync> kv in m_peers)
        {
            List<ZDO> changed = new List<ZDO>();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                long known;
                // A player's game gets only the objects in its area (as zones load around it), and its own.
                if (!kv.Key.m_server && zdo.GetOwner() != kv.Key.m_uid && Vector3.Distance(zdo.GetPosition(), kv.Key.m_refPos) > ActiveArea) continue;
                if (!kv.Value.m_known.TryGetValue(zdo.m_uid, out known) || known != ZDO.Revisions(zdo.OwnerRevision, zdo.DataRevision)) changed.Add(zdo);
            }
            if (changed.Count == 0 && kv.Value.m_destroyed.Count == 0) continue;
            ZPackage pkg = new ZPackage();
            pkg.Write(kv.Value.m_destroyed.Count);
            foreach (ZDOID id in kv.Value.m_destroyed) pkg.Write(id);
            kv.Value.m_destroyed.Clear();
            pkg.Write(changed.Count);
            foreach (ZDO zdo in changed)
            {
                zdo.Serialize(pkg);
                kv.Value.m_known[zdo.m_uid] = ZDO.Revisions(zdo.OwnerRevision, zdo.DataRevision);
            }
            kv.Key.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer from = null;
        foreach (ZNetPeer peer in m_peers.Keys) if (peer.m_rpc == rpc) from = peer;
        if (from == null) return;
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) Forget(pkg.ReadZDOID(), from);
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = GetZDO(id);
            bool fresh = zdo == null;
            if (fresh) zdo = new ZDO(id, Vector3.zero);
            long revisions = zdo.Deserialize(pkg, fresh);
            if (m_deadZDOs.Contains(id)) continue;
            m_peers[from].m_known[id] = revisions;
            if (fresh) { m_objectsByID[id] = zdo; m_arrived.Add(zdo); }
        }
    }
}

public static partial class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
}
