/*
 * Stand-in for the game's network session: ZNet (server, dedicated or client, its clock), ZPackage,
 * and ZRoutedRpc, which carries routed calls between a server and its clients over TCP, peers known
 * by their ids, and hands each received call to its handler in the frame loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data);
        stream.Position = 0;
    }

    public byte[] GetArray() => stream.ToArray();
    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);

    public void Write(Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        Write(new Vector3(q.x, q.y, q.z));
        writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        writer.Write(data.Length);
        writer.Write(data);
    }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(reader.ReadBytes(reader.ReadInt32()));

    internal void WriteValue(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case string s: Write(s); break;
            case ZPackage p: Write(p); break;
            // A routed call here carries only int, long, float, string and ZPackage values, and
            // anything else, such as a bool or a Vector3, throws, though the game's routed calls
            // carry those too.
            default: throw new ArgumentException("a routed call can't carry a " + value?.GetType().Name);
        }
    }

    internal object ReadValue(Type type) =>
        type == typeof(int) ? ReadInt() : type == typeof(long) ? ReadLong() : type == typeof(float) ? ReadSingle() :
        type == typeof(string) ? ReadString() : type == typeof(ZPackage) ? ReadPackage() :
        throw new ArgumentException("a routed call can't carry a " + type.Name);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Where a client finds its server, and where a dedicated server listens.</summary>
    public static string m_serverAddress = "127.0.0.1";
    public static int m_serverPort = 2456;
    private static readonly DateTime start = new DateTime(2026, 1, 1);
    public bool m_isServer = true;
    public bool m_isDedicated;

    private void Awake()
    {
        instance = this;
        var session = new ZDOMan(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue);
        var rpc = new ZRoutedRpc(m_isServer);
        if (m_isDedicated) rpc.Listen(m_serverPort);
        else if (!m_isServer) rpc.Connect(m_serverAddress, m_serverPort);
    }

    private void Update() => ZRoutedRpc.instance?.Update();

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    /// <summary>
    /// The clock here is only Unity's time since start counted from a fixed moment, with no time
    /// sent from the server, so a client and its server may disagree.
    /// </summary>
    public DateTime GetTime() => start.AddSeconds(Time.time);

    public void Shutdown()
    {
        ZRoutedRpc.instance?.Close();
        ZRoutedRpc.instance = null;
        instance = null;
    }
}

public interface RoutedMethodBase
{
    void Invoke(long sender, ZPackage package);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly bool server;
    private readonly long id;
    private long serverId;
    private readonly List<Peer> peers = new List<Peer>();
    private readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
    private TcpListener listener;

    public ZRoutedRpc(bool server)
    {
        this.server = server;
        id = ZDOMan.GetSessionID();
        instance = this;
    }

    private sealed class Method(Type type, Action<long, object> call) : RoutedMethodBase
    {
        public void Invoke(long sender, ZPackage package) => call(sender, type == null ? null : package.ReadValue(type));
    }

    private sealed class Peer
    {
        public TcpClient client;
        public BinaryWriter writer;
        public long uid;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new Method(null, (s, _) => f(s));
    /// <summary>
    /// Handlers here take at most one parameter after the sender, while the game's ZRoutedRpc also
    /// registers handlers of two or more.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new Method(typeof(T), (s, v) => f(s, (T)v));
    public long GetServerPeerID() => server ? id : serverId;
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object p in parameters) args.WriteValue(p);
        var message = new ZPackage();
        message.Write(id);
        message.Write(target);
        message.Write(method.GetStableHashCode());
        message.Write(args);
        Route(message.GetArray(), id, target);
    }

    private void Route(byte[] message, long sender, long target)
    {
        if (target == id || target == Everybody) Handle(message);
        if (target == id) return;
        lock (peers)
            foreach (Peer peer in peers.Where(p => p.uid != sender && (!server || target == Everybody || p.uid == target)))
                Send(peer, message);
    }

    private void Handle(byte[] data)
    {
        var message = new ZPackage(data);
        long sender = message.ReadLong();
        message.ReadLong();
        if (m_functions.TryGetValue(message.ReadInt(), out RoutedMethodBase method)) method.Invoke(sender, message.ReadPackage());
    }

    /// <summary>Hands each call that came in since the last frame on, in the order it came.</summary>
    public void Update()
    {
        while (inbox.TryDequeue(out byte[] data))
        {
            var message = new ZPackage(data);
            long sender = message.ReadLong();
            Route(data, sender, message.ReadLong());
        }
    }

    public void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Parse(ZNet.m_serverAddress), port);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true) Join(listener.AcceptTcpClient());
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Connect(string address, int port)
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                Join(new TcpClient(address, port));
                return;
            }
            catch (SocketException) when (tries < 50)
            {
                Thread.Sleep(200);
            }
        }
    }

    private void Join(TcpClient client)
    {
        var stream = client.GetStream();
        var peer = new Peer { client = client, writer = new BinaryWriter(stream) };
        var reader = new BinaryReader(stream);
        peer.writer.Write(id);
        peer.uid = reader.ReadInt64();
        if (!server) serverId = peer.uid;
        lock (peers) peers.Add(peer);
        Console.WriteLine($"[Info   :ZNet] peer {peer.uid} joined, {(server ? "a client" : "the server")}");
        new Thread(() =>
        {
            try
            {
                while (true) inbox.Enqueue(reader.ReadBytes(reader.ReadInt32()));
            }
            catch (Exception)
            {
                lock (peers) peers.Remove(peer);
            }
        }) { IsBackground = true }.Start();
    }

    private static void Send(Peer peer, byte[] message)
    {
        try
        {
            lock (peer)
            {
                peer.writer.Write(message.Length);
                peer.writer.Write(message);
                peer.writer.Flush();
            }
        }
        catch (IOException) { }
    }

    public void Close()
    {
        listener?.Stop();
        lock (peers) peers.ForEach(p => p.client.Close());
    }
}
