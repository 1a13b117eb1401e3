// Stand-in for the game's network (ZNet, ZDO, ZDOMan, ZRoutedRpc, ZPackage, ZNetView, ZNetScene): peers in one
// process. A dedicated server peer holds every ZDO, the player's client peer those it has been near; a ZDO known to
// both is one shared object, standing in for the game's sync. A routed call is queued and delivered the next frame
// with the receiving peer made current.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text in every run
    public static int GetStableHashCode(this string text)
    {
        // The game's own stable hash uses a different formula, so the numbers here, and the
        // ZDOVars keys built from them, do not match the game's.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(string text) { return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", ""); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public class ZDOExtraData
{
    public enum ConnectionType { Portal }
}

public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public int m_prefab;
    public long m_owner;
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public int GetPrefab() { return m_prefab; }

    private T Get<T>(int key, T defaultValue) { return m_values.TryGetValue(key, out object value) && value is T t ? t : defaultValue; }
    public string GetString(int key, string defaultValue = "") { return Get(key, defaultValue); }
    public int GetInt(string key, int defaultValue = 0) { return Get(key.GetStableHashCode(), defaultValue); }
    public long GetLong(int key, long defaultValue = 0L) { return Get(key, defaultValue); }
    public void Set(int key, object value) { m_values[key] = value; }
    public void Set(string key, object value) { Set(key.GetStableHashCode(), value); }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) { return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long owner) { m_owner = owner; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }
    public static long GetSessionID() { return instance.m_sessionID; }
    public ZDO GetZDO(ZDOID id) { return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    public List<ZDO> GetPortalList()
    {
        return m_objects.Values.Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<TeleportWorld>() != null).ToList();
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextUid), m_position = position, m_prefab = prefab, m_owner = m_sessionID };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    // the client learns what the server holds within range of its player
    public void Learn(ZDOMan from, Vector3 centre, float range)
    {
        foreach (ZDO zdo in from.m_objects.Values)
            if (Vector3.Distance(zdo.GetPosition(), centre) <= range) m_objects[zdo.m_uid] = zdo;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }
    public void Write(int value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
}

// a peer as the others see it: its player's character
public class ZNetPeer
{
    public ZDOID m_characterID = ZDOID.None;
}

// one peer: its network, objects, routed calls and game
public class ZNet
{
    public static ZNet instance;
    public static readonly List<ZNet> s_peers = new List<ZNet>();
    public readonly long m_peerID;
    public readonly bool m_isServer;
    public readonly long m_worldUID;
    public readonly ZDOMan m_zdoMan;
    public readonly ZRoutedRpc m_routedRpc;
    public readonly Game m_game = new Game();
    public readonly ZNetPeer m_self = new ZNetPeer();

    public ZNet(long peerID, bool isServer, long worldUID)
    {
        m_peerID = peerID;
        m_isServer = isServer;
        m_worldUID = worldUID;
        m_zdoMan = new ZDOMan(peerID);
        m_routedRpc = new ZRoutedRpc(this);
        s_peers.Add(this);
    }

    public ZNetPeer GetPeer(long uid) { return s_peers.FirstOrDefault(p => p.m_peerID == uid && p != this)?.m_self; }

    public bool IsServer() { return m_isServer; }
    public long GetWorldUID() { return m_worldUID; }

    public void MakeCurrent()
    {
        instance = this;
        ZDOMan.instance = m_zdoMan;
        ZRoutedRpc.instance = m_routedRpc;
        Game.instance = m_game;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly IDictionary m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private static readonly List<KeyValuePair<ZNet, Action>> s_queue = new List<KeyValuePair<ZNet, Action>>();
    private readonly ZNet m_net;

    public ZRoutedRpc(ZNet net) { m_net = net; }

    /// <summary>
    /// Only a handler whose T is ZPackage can be stored: any other T fails the cast and throws,
    /// while the game's Register accepts other parameter types.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.Contains(hash)) throw new ArgumentException("Method " + name + " is registered already");
        m_functions.Add(hash, (Action<long, ZPackage>)(object)f);
    }

    public long GetServerPeerID() { return ZNet.s_peers.First(p => p.IsServer()).m_peerID; }

    /// <summary>
    /// Only parameters[0], which must be a ZPackage, is sent, and any further parameters are
    /// dropped, where the game serializes each one. A call reaches only peers whose ID equals
    /// targetPeerID; there is no broadcast to every peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        long sender = m_net.m_peerID;
        int hash = methodName.GetStableHashCode();
        foreach (ZNet peer in ZNet.s_peers.Where(p => p.m_peerID == targetPeerID))
            s_queue.Add(new KeyValuePair<ZNet, Action>(peer, () =>
            {
                // a peer without that method drops the call
                if (peer.m_routedRpc.m_functions[hash] is Action<long, ZPackage> handler) handler(sender, new ZPackage(data));
            }));
    }

    // the next frame: each queued call runs with its receiving peer current
    public static void Deliver()
    {
        ZNet current = ZNet.instance;
        List<KeyValuePair<ZNet, Action>> due = s_queue.ToList();
        s_queue.Clear();
        foreach (KeyValuePair<ZNet, Action> call in due)
        {
            call.Key.MakeCurrent();
            Debug.Safe(call.Value);
        }
        current?.MakeCurrent();
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo.IsOwner(); }
    public void ClaimOwnership() { m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public ZNetScene()
    {
        // the portal pieces; a prefab is a template, not in the scene
        foreach (string name in new[] { "portal_wood", "portal_stone", "portal" })
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<Piece>().m_icon = new Sprite(name);
            prefab.AddComponent<TeleportWorld>().m_allowAllItems = name == "portal_stone";
            m_prefabs.Add(prefab);
        }
    }

    public GameObject GetPrefab(int hash) { return m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash); }
    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p.name == name); }

    // loads the known objects within range of the player and unloads the others
    public void Load(ZDOMan known, Vector3 centre, float range)
    {
        foreach (KeyValuePair<ZDO, ZNetView> loaded in m_instances.ToList())
            if (known.GetZDO(loaded.Key.m_uid) != loaded.Key || Vector3.Distance(loaded.Key.GetPosition(), centre) > range)
            {
                UnityEngine.Object.Destroy(loaded.Value.gameObject);
                m_instances.Remove(loaded.Key);
            }
        foreach (ZDO zdo in known.m_objects.Values.ToList())
        {
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || m_instances.ContainsKey(zdo) || Vector3.Distance(zdo.GetPosition(), centre) > range) continue;
            GameObject go = new GameObject(prefab.name);
            go.transform.position = zdo.GetPosition();
            go.transform.rotation = zdo.GetRotation();
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_zdo = zdo;
            go.AddComponent<TeleportWorld>().m_allowAllItems = prefab.GetComponent<TeleportWorld>().m_allowAllItems;
            m_instances[zdo] = view;
        }
    }
}
