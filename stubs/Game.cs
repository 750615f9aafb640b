// Stand-in for the game's own assembly: the map and its pins, the player, the chat's ping,
// the console, the camera and input, and a network that links separate processes over TCP on
// 127.0.0.1, one process one peer. Messages are read on a background thread and handled on
// the frame thread, in ZNet.Update. Only the members the plug-in and the host example call.
// Methods the plug-in patches are kept from being inlined, so a patch always takes effect.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID { }
}

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// The game's own enum has more members than these.
    /// </summary>
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Transform m_uiElement;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID,
        Splatform.PlatformUserID author)
    {
        var pin = new PinData
        {
            m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked,
            m_ownerID = ownerID, m_uiElement = new Transform(),
        };
        m_pins.Add(pin);
        Console.WriteLine($"[Map] added '{name}' {type} at {pos}");
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (!m_pins.Remove(pin)) return;
        pin.m_uiElement = null;
        Console.WriteLine($"[Map] removed '{pin.m_name}' at {pin.m_pos}");
    }

    /// <summary>The nearest saved pin within the radius, on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDist = radius;
        foreach (var pin in m_pins)
        {
            if (!pin.m_save || (mustBeVisible && pin.m_uiElement == null)) continue;
            float dist = (new Vector3(pin.m_pos.x, 0f, pin.m_pos.z) - new Vector3(pos.x, 0f, pos.z)).magnitude;
            if (dist < bestDist) { best = pin; bestDist = dist; }
        }
        return best;
    }

    /// <summary>The player's own placing: a double click on the map with an icon and a name chosen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData OnMapDblClick(Vector3 pos, PinType type, string name) =>
        AddPin(pos, type, name, true, false, 0L, default);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name;
    /// <summary>A menu, the map or the chat box owns the keyboard.</summary>
    public bool m_inMenu;

    /// <summary>
    /// Reads only m_inMenu in this stub. The game's TakeInput also weighs the console, chat,
    /// inventory and other open UI.
    /// </summary>
    public bool TakeInput() => !m_inMenu;

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool flag) =>
        Console.WriteLine($"[Message {type}] {msg}");
}

public static class Hud
{
    public static bool s_pieceSelectionVisible;
    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public static class ZInput
{
    private static KeyCode _key;
    private static int _frame = -1;

    /// <summary>The host presses a key for the frame that runs now.</summary>
    public static void Press(KeyCode key)
    {
        _key = key;
        _frame = Time.frameCount;
    }

    /// <summary>
    /// True only for the key Press set, and only on that frame. The game's ZInput reads the real
    /// input devices.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => key == _key && _frame == Time.frameCount;
}

/// <summary>The chat's ping: every peer is told, and prints it.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public Chat()
    {
        ZRoutedRpc.instance.Register<ZPackage>("ChatPing", (sender, pkg) =>
            Console.WriteLine($"[Ping] {pkg.ReadString()} at {new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle())}"));
    }

    /// <summary>
    /// Only prints on each peer in this stub. The game shows the ping on the map and in chat.
    /// </summary>
    public void SendPing(Vector3 position)
    {
        var pkg = new ZPackage();
        pkg.Write(Player.m_localPlayer.m_name);
        pkg.Write(position.x); pkg.Write(position.y); pkg.Write(position.z);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatPing", pkg);
    }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            _action = action;
            Commands[command] = this;
        }

        internal void Run(ConsoleEventArgs args) => _action(args);
    }

    /// <summary>
    /// Prints to standard output in this stub, where the game adds the text to its console window.
    /// </summary>
    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>False when no command of that name is registered.</summary>
    public bool TryRunCommand(string line)
    {
        var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !Commands.TryGetValue(args[0], out var command)) return false;
        command.Run(new ConsoleEventArgs { Args = args, Context = this });
        return true;
    }
}

public class ZPackage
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
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);
    public void Write(byte[] data) { _writer.Write(data.Length); _writer.Write(data); }

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());

    public byte[] GetArray() => _stream.ToArray();
}

public static class ZDOMan
{
    internal static long s_sessionID;
    public static long GetSessionID() => s_sessionID;
}

/// <summary>One link's calls by name, carried as length-prefixed frames over TCP.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    internal readonly TcpClient Socket;

    internal ZRpc(TcpClient socket) { Socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> function) where T : ZPackage =>
        _functions[name] = (rpc, pkg) => function(rpc, (T)pkg);

    public void Invoke(string method, ZPackage package)
    {
        var frame = new ZPackage();
        frame.Write(method);
        frame.Write(package.GetArray());
        byte[] data = frame.GetArray();
        try
        {
            var stream = Socket.GetStream();
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception) { /* the link is gone; its reader reports it */ }
    }

    internal void Handle(byte[] data)
    {
        var frame = new ZPackage(data);
        string method = frame.ReadString();
        if (_functions.TryGetValue(method, out var function)) function(this, new ZPackage(frame.ReadByteArray()));
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
}

/// <summary>
/// Calls addressed to a peer or to everybody. A client sends all of them to the server; the
/// server handles its own and passes the rest on.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, ZPackage>> _functions = new Dictionary<string, Action<long, ZPackage>>();

    /// <summary>
    /// Accepts only ZPackage payloads in this stub. The game's routed Register also takes other
    /// argument types and several arguments.
    /// </summary>
    public void Register<T>(string name, Action<long, T> function) where T : ZPackage =>
        _functions[name] = (sender, pkg) => function(sender, (T)pkg);

    public long GetServerPeerID() =>
        ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetPeers().FirstOrDefault()?.m_uid ?? 0L;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage package)
    {
        var frame = new ZPackage();
        frame.Write(ZDOMan.GetSessionID());
        frame.Write(targetPeerID);
        frame.Write(methodName);
        frame.Write(package.GetArray());
        Route(frame.GetArray(), null);
    }

    internal void AddPeer(ZNetPeer peer) =>
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => Route(pkg.GetArray(), peer));

    private void Route(byte[] data, ZNetPeer from)
    {
        var frame = new ZPackage(data);
        long sender = frame.ReadLong(), target = frame.ReadLong();
        string method = frame.ReadString();
        byte[] payload = frame.ReadByteArray();
        long self = ZDOMan.GetSessionID();

        if ((target == Everybody || target == self) && _functions.TryGetValue(method, out var function))
            function(sender, new ZPackage(payload));
        if (target == self || (from != null && !ZNet.instance.IsServer())) return;
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer != from && (target == Everybody || target == peer.m_uid || !ZNet.instance.IsServer()))
                peer.m_rpc.Invoke("RoutedRPC", new ZPackage(data));
    }
}

/// <summary>
/// The game's network: a server that listens on 127.0.0.1, or a client that joins one. Each
/// side sends its peer info when the link opens; the link counts as new from then on.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private readonly bool _server, _dedicated;
    private readonly string _world, _playerName;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
    private TcpListener _listener;

    public ZNet(bool server, bool dedicated, string world, string playerName)
    {
        _server = server; _dedicated = dedicated; _world = world; _playerName = playerName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZDOMan.s_sessionID = new Random().Next(1, int.MaxValue);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public string GetWorldName() => _world;
    public List<ZNetPeer> GetPeers() => _peers.Where(p => p.m_uid != 0).ToList();
    public ZNetPeer GetPeer(ZRpc rpc) => _peers.FirstOrDefault(p => p.m_rpc == rpc);

    public void Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            try { while (true) Open(_listener.AcceptTcpClient()); }
            catch (Exception) { /* stopped */ }
        }) { IsBackground = true }.Start();
    }

    public void Connect(int port) => Open(new TcpClient(IPAddress.Loopback.ToString(), port));

    private void Open(TcpClient socket)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket) };
        _inbox.Enqueue(() =>
        {
            _peers.Add(peer);
            peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
            {
                peer.m_uid = pkg.ReadLong();
                peer.m_playerName = pkg.ReadString();
                Console.WriteLine($"[Net] linked with {peer.m_playerName} ({peer.m_uid})");
                OnNewConnection(peer);
            });
            ZRoutedRpc.instance.AddPeer(peer);
            var info = new ZPackage();
            info.Write(ZDOMan.GetSessionID());
            info.Write(_playerName);
            peer.m_rpc.Invoke("PeerInfo", info);
        });
        new Thread(() =>
        {
            try
            {
                var reader = new BinaryReader(socket.GetStream());
                while (true)
                {
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    _inbox.Enqueue(() => peer.m_rpc.Handle(data));
                }
            }
            catch (Exception) { _inbox.Enqueue(() => Lost(peer)); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>A link is open and both ends know each other. Mods hook in here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { }

    public void Disconnect(ZNetPeer peer)
    {
        if (!_peers.Remove(peer)) return;
        Console.WriteLine($"[Net] disconnected {peer.m_playerName} ({peer.m_uid})");
        peer.m_rpc.Socket.Close();
    }

    private void Lost(ZNetPeer peer)
    {
        if (!_peers.Contains(peer)) return;
        Disconnect(peer);
        // A client without its server is back at the main menu: the network is gone.
        if (!_server) OnDestroy();
    }

    /// <summary>Handles what arrived since the last frame, on the frame thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        while (instance == this && _inbox.TryDequeue(out var action))
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine("[Error] " + ex); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        _listener?.Stop();
        foreach (var peer in _peers.ToList()) Disconnect(peer);
        instance = null;
        ZRoutedRpc.instance = null;
    }
}
