/*
 * Stand-in for the game's network, in one process: this machine is a dedicated server, a listen server
 * or a client (ZNet), other machines are ZNetPeer records, and every networked object has a ZDO of
 * values kept by ZDOMan. A package sent to a peer is kept in that peer's m_received (see Jotunn's
 * CustomRPC); ZPackage really writes and reads bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    /// <summary>On a summoned creature: the player who summoned it.</summary>
    public static readonly int s_summonerID = "summonerID".GetStableHashCode();
    public static readonly int s_summonerName = "summonerName".GetStableHashCode();
}

public sealed class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;
    public ZDOID m_uid;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, long value) => m_values[hash] = value;

    public void Set(int hash, string value) => m_values[hash] = value;

    public void Set(int hash, bool value) => m_values[hash] = value;

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public long GetLong(int hash, long defaultValue = 0L) => m_values.TryGetValue(hash, out object value) && value is long l ? l : defaultValue;

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object value) && value is string s ? s : defaultValue;

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public sealed class ZDOMan
{
    private static ZDOMan s_instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public static ZDOMan instance => s_instance ??= new ZDOMan();

    public ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner, ++m_nextUid) };
        zdo.SetOwner(owner);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

/// <summary>A networked object's link to its ZDO, made on this machine (owned by it) when the object wakes.</summary>
public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(ZNet.GetUID());

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName;
    public bool m_ready = true;

    /// <summary>The packages this machine sent to the peer, by RPC name, as the wire would carry them.</summary>
    public readonly List<(string rpc, ZPackage package)> m_received = new List<(string rpc, ZPackage package)>();

    public bool IsReady() => m_ready;
}

/// <summary>This machine: set m_uid, m_isServer and m_isDedicated, and list the other machines in m_peers.</summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid;
    public bool m_isServer;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static long GetUID() => instance != null ? instance.m_uid : 0L;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public List<ZNetPeer> GetPeers() => m_peers;
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();

    public ZPackage()
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    private BinaryWriter Writer => new BinaryWriter(m_stream, Encoding.UTF8, true);

    private BinaryReader Reader => new BinaryReader(m_stream, Encoding.UTF8, true);

    public void Write(byte value) => Writer.Write(value);

    public void Write(long value) => Writer.Write(value);

    public void Write(string value) => Writer.Write(value);

    public void Write(byte[] value)
    {
        Writer.Write(value.Length);
        Writer.Write(value);
    }

    public byte ReadByte() => Reader.ReadByte();

    public long ReadLong() => Reader.ReadInt64();

    public string ReadString() => Reader.ReadString();

    public byte[] ReadByteArray() => Reader.ReadBytes(Reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
}
