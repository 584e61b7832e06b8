// Stand-in for the game's networking: object ids, the world's network (ZNet) with its peers, RPC
// over a TCP connection on this machine, packages and the scene's instance lookup.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long m_userID;
    public readonly uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(m_userID, m_id);
    public override string ToString() => $"{m_userID}:{m_id}";
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Searches characters only; the game's ZNetScene finds any networked object by its id.
    /// </summary>
    public GameObject FindInstance(ZDOID id) => Character.GetAllCharacters().FirstOrDefault(c => c && c.GetZDOID().Equals(id))?.gameObject;
}

/// <summary>A world is its own host until it joins another one's port.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    readonly List<ZNetPeer> m_peers = new();
    bool m_isServer = true;
    TcpListener m_listener;

    void Awake() => instance = this;

    void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_rpc.Close();
        m_listener?.Stop();
        if (instance == this) instance = null;
    }

    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public void Connect(int port)
    {
        m_isServer = false;
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        OnNewConnection(new ZNetPeer(new ZRpc(client), true));
    }

    void Update()
    {
        while (m_listener?.Pending() == true) OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient()), false));
        foreach (var peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) m_peers.Remove(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    public bool IsServer() => m_isServer;
    /// <summary>
    /// Fixed to false in this stub; the game's ZNet reports whether it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public readonly bool m_server;
    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
    public bool IsReady() => m_rpc.IsConnected();
}

/// <summary>Named calls over one connection; each call is a length-prefixed package of name and arguments.</summary>
public class ZRpc
{
    readonly TcpClient m_socket;
    readonly NetworkStream m_stream;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();
    readonly List<byte> m_received = new();
    bool m_open = true;

    public ZRpc(TcpClient socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_stream = socket.GetStream();
    }

    public bool IsConnected() => m_open;
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>
    /// This stub decodes only int or ZPackage arguments; the game's ZRpc supports more parameter
    /// types.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> handler) =>
        m_functions[name] = (rpc, package) => handler(rpc, (T)(typeof(T) == typeof(int) ? package.ReadInt() : (object)package.ReadPackage()));

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_open) return;
        var package = new ZPackage();
        package.Write(method);
        foreach (var parameter in parameters)
            if (parameter is int number) package.Write(number);
            else package.Write((ZPackage)parameter);
        var bytes = package.GetArray();
        try
        {
            m_stream.Write(BitConverter.GetBytes(bytes.Length));
            m_stream.Write(bytes);
        }
        catch (IOException) { Close(); }
    }

    public void Update()
    {
        try
        {
            while (m_open && m_socket.Available > 0)
            {
                var buffer = new byte[m_socket.Available];
                m_received.AddRange(buffer.Take(m_stream.Read(buffer)));
            }
            // Readable with nothing to read: the other side has closed.
            if (m_open && m_socket.Client.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) Close();
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { Close(); }
        while (m_received.Count >= 4)
        {
            int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray());
            if (m_received.Count < 4 + length) break;
            var call = new ZPackage(m_received.GetRange(4, length).ToArray());
            m_received.RemoveRange(0, 4 + length);
            if (m_functions.TryGetValue(call.ReadString(), out var function)) function(this, call);
        }
    }

    public void Close()
    {
        m_open = false;
        m_socket.Close();
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZPackage package)
    {
        var data = package.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}
