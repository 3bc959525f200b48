// Stand-in for GTFO's SNetwork lobby (Steam networking in the game): the lobby's players and master, carried here
// between copies of the host program over TCP on 127.0.0.1. Packets arrive on the main thread, in Poll().
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SNetwork
{
    public enum SNet_ChannelType { GameOrderCritical, GameNonCritical, GameUnordered }

    public sealed class SNet_Player
    {
        public ulong Lookup { get; init; }
        public string NickName { get; init; } = "";
        public bool IsBot { get; init; }
    }

    public static class SNet
    {
        private static readonly ConcurrentQueue<(Link Link, string Kind, ulong From, string Name, byte[] Data)> Inbox = new();
        private static readonly List<Link> Links = new();

        public static SNet_Player LocalPlayer { get; } = new()
        {
            Lookup = 76561190000000000UL + (ulong)Random.Shared.Next(1, int.MaxValue),
            NickName = $"Player{Environment.ProcessId}",
        };
        public static SNet_Player? Master { get; private set; }
        public static bool HasMaster => Master != null;
        public static bool IsMaster => Master == LocalPlayer;
        public static List<SNet_Player> LobbyPlayers { get; } = new();

        /// <summary>A packet for an event name arrived: sender, name, bytes.</summary>
        internal static event Action<ulong, string, byte[]>? Received;

        /// <summary>Opens a lobby on the port: this copy is its master.</summary>
        public static void Host(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Master = LocalPlayer;
            LobbyPlayers.Clear();
            LobbyPlayers.Add(LocalPlayer);
            new Thread(() =>
            {
                while (true) Open(listener.AcceptTcpClient());
            }) { IsBackground = true }.Start();
        }

        /// <summary>Joins the lobby hosted on the port of this machine.</summary>
        public static void Join(int port) => Open(new TcpClient("127.0.0.1", port));

        private static void Open(TcpClient client)
        {
            var link = new Link(client);
            lock (Links) Links.Add(link);
            link.Send("hello", LocalPlayer.Lookup, LocalPlayer.NickName, Array.Empty<byte>());
            new Thread(() =>
            {
                try
                {
                    while (true) Inbox.Enqueue((link, link.In.ReadString(), link.In.ReadUInt64(), link.In.ReadString(), link.In.ReadBytes(link.In.ReadInt32())));
                }
                catch (Exception)
                {
                    Inbox.Enqueue((link, "bye", 0, "", Array.Empty<byte>()));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Sends to one player, or to every other player when <paramref name="to"/> is null.</summary>
        internal static void Send(SNet_Player? to, string name, byte[] data)
        {
            lock (Links)
                foreach (var link in Links)
                    if (to == null || link.Player == to)
                        link.Send("event", LocalPlayer.Lookup, name, data);
        }

        /// <summary>Delivers what arrived since the last call; the game does this every frame.</summary>
        public static void Poll()
        {
            while (Inbox.TryDequeue(out var m))
            {
                switch (m.Kind)
                {
                    case "hello":
                        m.Link.Player = new SNet_Player { Lookup = m.From, NickName = m.Name };
                        if (!IsMaster)
                        {
                            Master = m.Link.Player;
                            LobbyPlayers.Clear();
                            LobbyPlayers.Add(Master);
                            LobbyPlayers.Add(LocalPlayer);
                        }
                        else LobbyPlayers.Add(m.Link.Player);
                        Console.WriteLine($"[lobby] {m.Name} joined");
                        break;
                    case "bye":
                        lock (Links) Links.Remove(m.Link);
                        if (m.Link.Player == null) break;
                        LobbyPlayers.Remove(m.Link.Player);
                        Console.WriteLine($"[lobby] {m.Link.Player.NickName} left");
                        if (m.Link.Player == Master) { Master = null; LobbyPlayers.Clear(); }
                        break;
                    default:
                        Received?.Invoke(m.From, m.Name, m.Data);
                        break;
                }
            }
        }

        private sealed class Link
        {
            private readonly BinaryWriter _out;

            public Link(TcpClient client)
            {
                client.NoDelay = true;
                In = new BinaryReader(client.GetStream());
                _out = new BinaryWriter(client.GetStream());
            }

            public BinaryReader In { get; }
            public SNet_Player? Player { get; set; }

            public void Send(string kind, ulong from, string name, byte[] data)
            {
                // A player that left: the packet is dropped, and its reader reports it gone.
                try
                {
                    lock (_out)
                    {
                        _out.Write(kind);
                        _out.Write(from);
                        _out.Write(name);
                        _out.Write(data.Length);
                        _out.Write(data);
                        _out.Flush();
                    }
                }
                catch (IOException) { }
            }
        }
    }
}
