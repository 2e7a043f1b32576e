// Stand-in for the game's network (ZNet, ZNetPeer, ZRoutedRpc, ZPackage), not its protocol: a server
// listens on a loopback port, a client connects to a host and port, and routed calls (a name and a
// package) travel over TCP, to reach the handlers registered for that name on the main thread,
// during ZNet's Update. OnNewConnection (a peer's arrival) and Shutdown (leaving) are where a
// plugin's patches can see the session change.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<Action> m_mainThread = new ConcurrentQueue<Action>();
    private TcpListener m_listener;
    private bool m_isServer;
    private long m_nextUid = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public void StartServer(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Background(() =>
        {
            while (true)
            {
                ZNetPeer peer = new ZNetPeer(m_listener.AcceptTcpClient(), Interlocked.Increment(ref m_nextUid));
                m_mainThread.Enqueue(() => OnNewConnection(peer));
            }
        });
    }

    public void Connect(string host, int port) => OnNewConnection(new ZNetPeer(new TcpClient(host, port), 0L));

    /// <summary>On both sides, for the other end of a new connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        Background(() =>
        {
            while (peer.Receive() is byte[] data)
                m_mainThread.Enqueue(() => ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, new ZPackage(data)));
            m_mainThread.Enqueue(() => m_peers.Remove(peer));
        });
    }

    /// <summary>Leaves the session: a client its server, a server all its clients.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers)
            peer.m_socket.Close();
        m_peers.Clear();
    }

    private void Update()
    {
        while (m_mainThread.TryDequeue(out Action action))
            action();
    }

    private void OnDestroy()
    {
        Shutdown();
        instance = null;
    }

    private static void Background(Action loop)
    {
        new Thread(() =>
        {
            try
            {
                loop();
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                // Stopped by Shutdown.
            }
        }) { IsBackground = true }.Start();
    }
}

public class ZNetPeer
{
    public readonly long m_uid;
    internal readonly TcpClient m_socket;
    private readonly BinaryReader m_reader;
    private readonly BinaryWriter m_writer;

    public ZNetPeer(TcpClient socket, long uid)
    {
        m_socket = socket;
        m_uid = uid;
        m_reader = new BinaryReader(socket.GetStream());
        m_writer = new BinaryWriter(socket.GetStream());
    }

    internal void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try
        {
            m_writer.Write(data.Length);
            m_writer.Write(data);
        }
        catch (IOException)
        {
            // The other end has gone; its reader removes the peer.
        }
    }

    /// <summary>The next message, or null once the connection is closed.</summary>
    internal byte[] Receive()
    {
        try
        {
            return m_reader.ReadBytes(m_reader.ReadInt32());
        }
        catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
        {
            return null;
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, List<Action<long, ZPackage>>> m_functions = new Dictionary<string, List<Action<long, ZPackage>>>();

    public void Register(string name, Action<long, ZPackage> function)
    {
        if (!m_functions.TryGetValue(name, out List<Action<long, ZPackage>> functions))
            m_functions[name] = functions = new List<Action<long, ZPackage>>();
        functions.Add(function);
    }

    /// <summary>To one peer by its uid, or to every peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage package)
    {
        ZPackage message = new ZPackage();
        message.Write(methodName);
        message.Write(package.GetArray());
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID) peer.Send(message);
    }

    internal void HandleRoutedRPC(long sender, ZPackage message)
    {
        string name = message.ReadString();
        byte[] data = message.ReadByteArray();
        if (m_functions.TryGetValue(name, out List<Action<long, ZPackage>> functions))
            foreach (Action<long, ZPackage> function in functions)
                function(sender, new ZPackage(data));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(string data) => m_writer.Write(data);

    public void Write(int data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();

    public int ReadInt() => m_reader.ReadInt32();

    public bool ReadBool() => m_reader.ReadBoolean();

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
}
