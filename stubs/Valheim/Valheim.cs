// Stand-in for Valheim's own types, the game: plain, with only what the plugin and the game
// program call. ZPackage and ZRpc really carry bytes.
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_jumpStaminaUsage = 10f;
}

public sealed class Player : Character
{
    public static Player m_localPlayer;

    public float m_dodgeStaminaUsage = 10f;
    public float m_runStaminaDrain = 10f;
    public ItemDrop.ItemData m_rightItem;
    public readonly SEMan m_seman = new SEMan();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => System.Console.WriteLine("message: " + msg);
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>The status effects of a character; none are modelled, so the cost stays as given.</summary>
public sealed class SEMan
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

public sealed class Chat
{
    public static Chat instance;
    public bool focused;
    public bool HasFocus() => focused;
}

public static class Console
{
    public static bool visible;
    public static bool IsVisible() => visible;
}

/// <summary>The game's console: the commands typed into it.</summary>
public static class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
    }

    public sealed class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            _action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => _action(args);
    }
}

public static class ItemDrop
{
    /// <summary>An item in the player's hand; it carries its Valheim weapon type.</summary>
    public sealed class ItemData
    {
        public string m_weaponType;
    }
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}

/// <summary>Ints and strings written in order and read back in the same order.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? "");
    public void Write(byte[] data) { _writer.Write(data.Length); _writer.Write(data); }
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>One end of a connection: whole packages out and in.</summary>
public interface ISocket
{
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    bool IsConnected();
    void Close();
}

/// <summary>Named calls over a socket: Invoke sends the name and a package, Update runs the
///     handlers of the packages that came in.</summary>
public sealed class ZRpc
{
    private readonly ISocket _socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { _socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> f) where T : class => _handlers[name] = (rpc, pkg) => f(rpc, pkg as T);

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        pkg.Write((parameters.Length > 0 ? (ZPackage)parameters[0] : new ZPackage()).GetArray());
        _socket.Send(pkg);
    }

    public void Update()
    {
        ZPackage pkg;
        while ((pkg = _socket.Recv()) != null)
        {
            string method = pkg.ReadString();
            var inner = new ZPackage(pkg.ReadByteArray());
            if (_handlers.TryGetValue(method, out var h)) h(this, inner);
        }
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_ready;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_ready;
}

public sealed class ZNet
{
    public static ZNet instance;

    private readonly bool _server;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly HashSet<string> _admins;
    private TcpListener _listener;

    /// <summary>The local player's name, sent to the server as the peer's host name.</summary>
    public string m_localName = "";

    public ZNet(bool server, IEnumerable<string> admins)
    {
        _server = server;
        _admins = new HashSet<string>(admins ?? new string[0], StringComparer.Ordinal);
    }

    public bool IsServer() => _server;

    public List<ZNetPeer> GetPeers() => _peers;

    public ZNetPeer GetServerPeer() => _server || _peers.Count == 0 ? null : _peers[0];

    public bool IsAdmin(string hostName) => hostName != null && _admins.Contains(hostName);

    public bool LocalPlayerIsAdminOrHost() => _server || IsAdmin(m_localName);

    /// <summary>A connection is made: the peer gets its rpc handlers. A client sends its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        _peers.Add(peer);
        if (_server) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        else
        {
            var pkg = new ZPackage();
            pkg.Write(m_localName);
            peer.m_rpc.Invoke("PeerInfo", pkg);
            peer.m_ready = true;
        }
    }

    /// <summary>On the server: the client's name becomes its host name, and the peer is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        string name = pkg.ReadString();
        foreach (ZNetPeer peer in _peers)
        {
            if (peer.m_rpc != rpc) continue;
            if (peer.m_socket is ZSocket socket) socket.SetHostName(name);
            peer.m_ready = true;
        }
    }

    /// <summary>The server listens on 127.0.0.1:port.</summary>
    public void StartServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
    }

    /// <summary>The client connects to 127.0.0.1:port; false when nobody listens there.</summary>
    public bool Connect(int port)
    {
        var client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, port); }
        catch (SocketException) { client.Dispose(); return false; }
        OnNewConnection(new ZNetPeer(new ZSocket(client)));
        return true;
    }

    /// <summary>Takes the new connections, runs the handlers of what came in, and drops the peers
    ///     whose connection closed.</summary>
    public void Update()
    {
        while (_listener != null && _listener.Pending()) OnNewConnection(new ZNetPeer(new ZSocket(_listener.AcceptTcpClient())));
        foreach (ZNetPeer peer in _peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) _peers.Remove(peer);
        }
    }

    public void Shutdown()
    {
        foreach (ZNetPeer peer in _peers) peer.m_socket.Close();
        _peers.Clear();
        _listener?.Stop();
    }
}

/// <summary>A TCP connection on loopback: each package goes as its length and its bytes.</summary>
public sealed class ZSocket : ISocket
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly ConcurrentQueue<ZPackage> _in = new ConcurrentQueue<ZPackage>();
    private volatile bool _open = true;
    private string _host = "";

    public ZSocket(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
        new Thread(Read) { IsBackground = true }.Start();
    }

    private void Read()
    {
        try
        {
            var reader = new BinaryReader(_stream);
            while (true) _in.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
        }
        catch (Exception) { _open = false; }
    }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try
        {
            lock (_stream)
            {
                _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                _stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { _open = false; }
    }

    public ZPackage Recv() => _in.TryDequeue(out var pkg) ? pkg : null;
    public string GetHostName() => _host;
    /// <summary>The server learns the host name from the client's PeerInfo.</summary>
    public void SetHostName(string name) => _host = name;
    public bool IsConnected() => _open || !_in.IsEmpty;

    public void Close()
    {
        _open = false;
        _client.Close();
    }
}
