// Stand-in for the game's networking (ZNet, routed RPCs, ZDOs): only what this plug-in calls, in their
// plainest working form. One process is one peer; the host plays the other peers' side.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A peer's connection.</summary>
public class ZRpc
{
}

public class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public ZDOID m_characterID;
    public long m_playerID;
    public string m_playerName = string.Empty;
}

/// <summary>A server (dedicated or not), or a client whose only peer is its server.</summary>
public class ZNet
{
    public static ZNet instance;

    private readonly bool m_isServer;
    private readonly bool m_isDedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool isServer, bool isDedicated)
    {
        m_isServer = isServer;
        m_isDedicated = isDedicated;
        instance = this;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
}

/// <summary>Handlers by name. A call addressed to this peer or to everybody runs here too; every sent call is kept.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>Every call this peer sent, in order.</summary>
    public readonly List<(long Target, string Method, object[] Parameters)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, parameters) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, parameters) => f(sender, (T)parameters[0]);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
            HandleRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    /// <summary>An incoming call from sender, handed to its registered handler.</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f))
            f(sender, parameters);
    }
}

public record struct ZDOID(long UserID, uint ID);

/// <summary>Values read back in the order they were written.</summary>
public class ZPackage
{
    private readonly List<object> m_values = new List<object>();
    private int m_read;

    public void Write(object value) => m_values.Add(value);
    public T Read<T>() => (T)m_values[m_read++];
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;

    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public void SetOwnerInternal(long uid) => m_owner = uid;

    public long GetLong(int hash, long defaultValue) => m_values.TryGetValue(hash, out object value) && value is long l ? l : defaultValue;
    public float GetFloat(int hash, float defaultValue) => m_values.TryGetValue(hash, out object value) && value is float f ? f : defaultValue;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;

    /// <summary>Writes the values: their count, then each key and value.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<int, object> value in m_values)
        {
            pkg.Write(value.Key);
            pkg.Write(value.Value);
        }
    }

    /// <summary>Copies the package's values into this ZDO.</summary>
    public void Deserialize(ZPackage pkg)
    {
        int count = pkg.Read<int>();
        for (int i = 0; i < count; i++)
            m_values[pkg.Read<int>()] = pkg.Read<object>();
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetHashCode();
    public static readonly int s_fuel = "fuel".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    /// <summary>This peer's uid.</summary>
    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Applies a peer's updates: their count, then for each its ZDOID, owner revision (ushort), data
    /// revision (uint), owner (long) and a package of its values. Updates to unknown ZDOs are skipped.
    /// </summary>
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.Read<int>();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = GetZDO(pkg.Read<ZDOID>());
            ushort ownerRevision = pkg.Read<ushort>();
            uint dataRevision = pkg.Read<uint>();
            long owner = pkg.Read<long>();
            ZPackage data = pkg.Read<ZPackage>();
            if (zdo == null)
                continue;
            zdo.SetOwnerInternal(owner);
            zdo.OwnerRevision = ownerRevision;
            zdo.DataRevision = dataRevision;
            zdo.Deserialize(data);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

/// <summary>Prefabs by hash, and live instances by their ZDO's id.</summary>
public class ZNetScene
{
    public static ZNetScene instance;

    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public ZNetScene()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        foreach (MonoBehaviour behaviour in MonoBehaviour.s_live)
            if (behaviour is ZNetView view && view.GetZDO() != null && view.GetZDO().m_uid.Equals(id))
                return view.gameObject;
        return null;
    }
}
