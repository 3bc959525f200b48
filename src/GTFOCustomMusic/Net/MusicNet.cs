using GTFO.API;
using SNetwork;
using GTFOCustomMusic.Audio;

namespace GTFOCustomMusic.Net;

/// <summary>
/// Host runs the whole song. Everyone else just receives and plays.
///
/// Clients send their gameplay signals and clock pings to the host; the
/// host sends back state, preloads, pauses and pongs.
/// </summary>
static class MusicNet
{
    const string EvState = "GTFOCustomMusic.State";
    const string EvSignal = "GTFOCustomMusic.Signal";
    const string EvPreload = "GTFOCustomMusic.Preload";
    const string EvHello = "GTFOCustomMusic.Hello";
    const string EvPing = "GTFOCustomMusic.Ping";
    const string EvPong = "GTFOCustomMusic.Pong";
    const string EvPause = "GTFOCustomMusic.Pause";

    public static bool IsHost => !SNet.HasMaster || SNet.IsMaster;

    public static void Register()
    {
        NetworkAPI.RegisterEvent<StatePacket>(EvState, (sender, p) =>
        {
            if (IsHost || sender != SNet.Master?.Lookup) return;
            MusicPlayer.Apply(p);
        });

        NetworkAPI.RegisterEvent<SignalPacket>(EvSignal, (sender, p) =>
        {
            if (!IsHost) return;
            Director.Engagement.Signal(p.Kind, p.Enemy, NameOf(sender));
        });

        NetworkAPI.RegisterEvent<PreloadPacket>(EvPreload, (sender, p) =>
        {
            if (IsHost) return;
            var t = Playlist.PlaylistStore.Get(p.Track);
            if (t != null) ClipCache.Request(t); else Plugin.L.LogWarning($"Host preloads unknown track {p.Track:X8}");
        });

        // Host is the only one who knows what's coming, so the preload set is
        // decided here and sent to the new player. A differing playlist is
        // only warned about.
        NetworkAPI.RegisterEvent<HelloPacket>(EvHello, (sender, p) =>
        {
            if (!IsHost) return;
            if (p.PlaylistHash != Playlist.PlaylistStore.Hash)
                Plugin.L.LogWarning($"{NameOf(sender)} has a different playlist ({p.PlaylistHash:X8} vs {Playlist.PlaylistStore.Hash:X8})");

            var to = Find(sender);
            if (to == null) return;
            foreach (var t in Director.MusicDirector.PreloadSet())
                NetworkAPI.InvokeEvent(EvPreload, new PreloadPacket { Track = t.Key }, to, SNet_ChannelType.GameNonCritical);

            // Catch the new player up on the current pause and state, so a
            // late joiner doesn't wait for the next change.
            if (SyncClock.Paused) NetworkAPI.InvokeEvent(EvPause, new PausePacket { Paused = 1 }, to, SNet_ChannelType.GameNonCritical);
            if (Director.MusicDirector.Current.Seq != 0)
            {
                var s = SyncClock.ToWire(Director.MusicDirector.Current);
                s.Flags |= StateFlags.Reset;
                NetworkAPI.InvokeEvent(EvState, s, to, SNet_ChannelType.GameNonCritical);
            }
        });

        // Clock sync. Clients ping, the host answers with its raw time, and
        // the estimate is the lowest-RTT sample of the window.
        NetworkAPI.RegisterEvent<PingPacket>(EvPing, (sender, p) =>
        {
            if (!IsHost) return;
            var to = Find(sender);
            if (to != null) NetworkAPI.InvokeEvent(EvPong, new PongPacket { ClientT = p.ClientT, HostT = SyncClock.Raw }, to, SNet_ChannelType.GameUnordered);
        });
        NetworkAPI.RegisterEvent<PongPacket>(EvPong, (sender, p) =>
        {
            if (!IsHost && sender == SNet.Master?.Lookup) SyncClock.OnPong(p.ClientT, p.HostT);
        });
        NetworkAPI.RegisterEvent<PausePacket>(EvPause, (sender, p) =>
        {
            if (IsHost || sender != SNet.Master?.Lookup) return;
            Plugin.Verbose(p.Paused != 0 ? "Host paused" : $"Host resumed after {p.Length:F2}s");
            SyncClock.OnHostPause(p.Paused != 0, p.Length);
        });
    }

    public static void SendState(StatePacket p)
    {
        if (SNet.HasMaster && SNet.IsMaster)
            NetworkAPI.InvokeEvent(EvState, p, SNet_ChannelType.GameNonCritical);
    }

    public static void SendPreload(uint track)
    {
        if (SNet.HasMaster && SNet.IsMaster)
            NetworkAPI.InvokeEvent(EvPreload, new PreloadPacket { Track = track }, SNet_ChannelType.GameNonCritical);
    }

    /// <summary>Host tells everyone it paused or resumed, and for how long.
    /// Late joiners get the pause in their catch-up burst.</summary>
    public static void SendPause(bool paused, double length)
    {
        if (SNet.HasMaster && SNet.IsMaster)
            NetworkAPI.InvokeEvent(EvPause, new PausePacket { Paused = (byte)(paused ? 1 : 0), Length = length }, SNet_ChannelType.GameNonCritical);
    }

    /// <summary>Client says hello to the host, with our playlist hash.</summary>
    public static void SendHello()
    {
        if (!IsHost) NetworkAPI.InvokeEvent(EvHello, new HelloPacket { PlaylistHash = Playlist.PlaylistStore.Hash }, SNet.Master, SNet_ChannelType.GameNonCritical);
    }

    public static void SendPing(double now)
    {
        if (!IsHost && SNet.Master != null) NetworkAPI.InvokeEvent(EvPing, new PingPacket { ClientT = now }, SNet.Master, SNet_ChannelType.GameUnordered);
    }
    static readonly Dictionary<(SignalKind, ushort), double> Throttle = new();

    /// <summary>Called by gameplay code. The same kind repeats constantly, so
    /// each kind (per enemy for hit kinds) is rate limited to once every 0.25s.</summary>
    public static void Signal(SignalKind kind, ushort enemy = 0)
    {
        double now = SyncClock.Now;
        var key = (kind, kind == SignalKind.PlayerHurt || kind == SignalKind.GunHitSleeper ? enemy : (ushort)0);
        if (Throttle.TryGetValue(key, out double ready) && now < ready) return;
        Throttle[key] = now + 0.25;

        if (IsHost)
            Director.Engagement.Signal(kind, enemy, "host");
        else if (SNet.Master != null)
            NetworkAPI.InvokeEvent(EvSignal, new SignalPacket { Kind = kind, Enemy = enemy }, SNet.Master, SNet_ChannelType.GameNonCritical);
    }

    static SNet_Player? Find(ulong lookup)
    {
        var list = SNet.LobbyPlayers;
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].Lookup == lookup) return list[i];
        return null;
    }

    static string NameOf(ulong lookup) => Find(lookup)?.NickName ?? lookup.ToString();
}
