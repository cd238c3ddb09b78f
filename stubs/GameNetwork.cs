// Stand-in for the game's network and world objects (ZNet, peers and sockets, routed RPC, ZDOs,
// the net scene and views, platform ids). No transport: a call to a remote peer lands in an outbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A deterministic hash (FNV-1a), the same in every process.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // These hashes differ from the game's own stable hash, which is not FNV-1a, so a value
            // computed here does not match the game's for the same text.
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        public string Platform { get; }
        public string UserID { get; }
        public PlatformUserID(string platform, string userID) { Platform = platform; UserID = userID; }
        public override string ToString() => Platform + "_" + UserID;
        public static bool TryParse(string text, out PlatformUserID id)
        {
            int split = text?.IndexOf('_') ?? -1;
            id = split > 0 && split < text.Length - 1 ? new PlatformUserID(text[..split], text[(split + 1)..]) : default;
            return split > 0 && split < text.Length - 1;
        }
    }
}

public class UserInfo
{
    public Splatform.PlatformUserID UserId;
    public static UserInfo s_localUser = new() { UserId = new Splatform.PlatformUserID("Steam", "76561190000000001") };
    public static UserInfo GetLocalUser() => s_localUser;
}

public interface ISocket { string GetHostName(); }
public class ZSteamSocket : ISocket
{
    private readonly string _steamId;
    public ZSteamSocket(string steamId) { _steamId = steamId; }
    public string GetHostName() => _steamId;
}
public class ZPlayFabSocket : ISocket
{
    private readonly string _platformId;
    public ZPlayFabSocket(string platformId) { _platformId = platformId; }
    public string GetHostName() => _platformId;
}

public class ZNetPeer
{
    public long m_uid, m_playerID;
    public string m_playerName = "";
    public ISocket m_socket;
    public bool m_server, m_ready = true;
    public bool IsReady() => m_ready;
}

public class ZNet
{
    public static ZNet instance;
    private readonly bool m_isServer;
    private readonly long m_worldUID, m_uid;
    public readonly List<ZNetPeer> m_peers = new();
    public ZNet(bool server, long worldUID, long uid) { m_isServer = server; m_worldUID = worldUID; m_uid = uid; }
    public static long GetUID() => instance == null ? 0 : instance.m_uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    // World time moves with the frames.
    public DateTime GetTime() => new DateTime(2026, 1, 1).AddSeconds(Time.unscaledTime);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> _handlers = new();
    public readonly List<(long Target, string Method, object[] Parameters)> m_outbox = new();
    public void Register<T>(string name, Action<long, T> handler) => _handlers[name] = (sender, parameters) => handler(sender, (T)parameters[0]);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only a call addressed to this process's own UID runs here. Every other target goes to
        // the outbox, including the broadcast id 0, which the game routes to every peer and to
        // itself.
        if (targetPeerID == ZNet.GetUID()) Deliver(targetPeerID, methodName, parameters);
        else m_outbox.Add((targetPeerID, methodName, parameters));
    }
    // A call that arrives from a peer runs the handler registered under its name.
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (_handlers.TryGetValue(methodName, out var handler)) handler(sender, parameters);
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, string> _strings = new();
    private readonly Dictionary<int, long> _longs = new();
    private readonly Dictionary<int, int> _ints = new();
    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner) { m_uid = uid; m_prefab = prefab; m_position = position; m_owner = owner; }
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out var value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => _longs.TryGetValue(hash, out var value) ? value : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out var value) ? value : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out var value) ? value != 0 : defaultValue;
    public void Set(int hash, string value) => _strings[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => _longs[hash] = value;
    public void Set(int hash, int value) => _ints[hash] = value;
    public void Set(int hash, bool value) => _ints[hash] = value ? 1 : 0;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _objects = new();
    private readonly long _session;
    private uint _next;
    public ZDOMan(long session) { _session = session; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(_session, ++_next), prefabHash, position, _session);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid) => _objects.Remove(uid);
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> _prefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();
    // Prefabs sit under an inactive root, so they never wake; their clones do.
    private readonly GameObject _prefabRoot = new("_Prefabs");
    public ZNetScene() { _prefabRoot.SetActive(false); }

    public GameObject AddPrefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_prefabRoot.transform, false);
        foreach (Type type in components) prefab.AddComponent(type);
        _prefabs[name.GetStableHashCode()] = prefab;
        return prefab;
    }
    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    internal void Register(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    // A new object, whose view makes its ZDO.
    public GameObject Spawn(string prefab, Vector3 position) => UnityEngine.Object.Instantiate(GetPrefab(prefab), null, position);

    // The object of an existing ZDO.
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(GetPrefab(zdo.GetPrefab()), null, zdo.GetPosition()); }
        finally { ZNetView.m_initZDO = null; }
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        // The ZDO is destroyed here whoever owns it. The game destroys the ZDO only when this
        // process is its owner, and otherwise only drops the view and the object.
        if (view != null && view.IsValid())
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance.DestroyZDO(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private ZDO m_zdo;
    private void Awake()
    {
        string prefab = name.EndsWith("(Clone)") ? name[..^7] : name;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_initZDO = null;
        ZNetScene.instance.Register(m_zdo, this);
    }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
}
