using System.Collections.Generic;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using UnityEngine;

namespace GTFOCustomMusic.Audio;

// Plays the track the host's state packets ask for: one current voice, plus the
// voices of previous tracks while they fade out.
internal static class MusicPlayer
{
    private static Transform _root;
    // The voice of the current track, and voices of previous ones still fading out.
    private static Voice _current;
    private static readonly List<Voice> Fading = new();
    private static StatePacket _last;
    private static bool _haveState;
    private static bool _waitingSync;

    public static float FocusMul = 1f;
    // GTFO's own volume sliders as a gain - see GameVolume.
    public static float GameVolumeMul = 1f;

    public static bool Active => _current != null;
    public static Phase Phase => _haveState ? _last.Phase : Phase.Idle;
    public static string TrackId => _current?.Def.Id ?? "-";
    private static readonly List<(double Host, double Local)> Converted = new();

    // Anchors are converted once (see Local): a client holds a state until its clock has a first sample.
    // SyncClock learns that we are a client a frame after the network does.
    private static bool ClockReady => MusicNet.IsHost || !SyncClock.IsHost && SyncClock.Synced;

    public static void Init() => EnsureRoot();

    private static void EnsureRoot()
    {
        if (_root != null) return;
        if (_haveState) Plugin.L.LogWarning("Music root was destroyed, recreating it");
        GameObject go = new("GTFOCustomMusicPlayer") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        _root = go.transform;
        // The old voices' objects were children of the destroyed root, so their references are
        // dropped rather than ticked.
        _current = null;
        Fading.Clear();
    }

    public static void Apply(StatePacket s)
    {
        EnsureRoot();
        // Packets older than or equal to the last one are dropped; a Reset packet is always taken,
        // even with a lower Seq.
        if (_haveState && (s.Flags & StateFlags.Reset) == 0 && s.Seq <= _last.Seq) return;

        if (s.PlaylistHash != PlaylistStore.Hash)
            Plugin.L.LogWarning($"Playlist mismatch with host ({s.PlaylistHash:X8} vs local {PlaylistStore.Hash:X8}) — tracks may be missing or out of sync");

        _last = s;
        _haveState = true;
        // A held state is replayed by Tick once ClockReady turns true.
        _waitingSync = !ClockReady;
        if (_waitingSync) return;
        // PhaseAt 0 means the phase starts now.
        double at = s.PhaseAt > 0 ? SyncClock.ToLocal(s.PhaseAt) : SyncClock.Now;
        Plugin.Verbose($"State #{s.Seq} {s.Phase} track={s.Track:X8} in {at - SyncClock.Now:F3}s");

        if (s.Phase == Phase.Idle)
        {
            // Music off: fade out; a Reset cuts quickly.
            Retire(at, (s.Flags & StateFlags.Reset) != 0 ? 0.5 : PluginConfig.SuspenseFadeOut.Value);
            return;
        }

        TrackDef? def = PlaylistStore.Get(s.Track);
        if (def == null)
        {
            Plugin.L.LogWarning($"Host asked for unknown track {s.Track:X8}");
            // An unknown track still stops the current one, over 1 s.
            Retire(at, 1f);
            return;
        }

        // Same TrackDef reference: the running voice carries on and only its parts change.
        if (_current == null || _current.Def != def)
        {
            bool boundary = (s.Flags & StateFlags.BoundarySwitch) != 0;
            if (_current != null)
            {
                // The old track fades out over TrackCrossfade; on a boundary switch
                // the new one fades in over the same time.
                _current.FadeOutAndDispose(at, PluginConfig.TrackCrossfade.Value);
                Fading.Add(_current);
            }
            // FirstFade is set before Apply because the voice reads it on its first Apply only.
            _current = new Voice(_root, def) { FirstFade = boundary ? PluginConfig.TrackCrossfade.Value : 0f };
        }
        _current.Apply(s.Phase, at,
            Local(s.LoopAnchor, 0),
            Local(s.SuspenseAnchor, 0), Local(s.StingerAt, 0), Local(s.LeadInAt, 0),
            (s.Flags & StateFlags.Hot) != 0);
    }

    // Host times are converted once: a repeated anchor keeps the local time it got
    // the first time, so a later clock-offset correction does not move a running
    // loop. The 16 most recently used conversions are kept.
    private static double Local(double hostTime, double fallback)
    {
        if (hostTime <= 0) return fallback;
        double a = SyncClock.ToLocal(hostTime);
        double b = a + SyncClock.Offset;
        // A match moves the entry to the end, so index 0 is always the least recently used and is
        // the one evicted past 16.
        for (int i = 0; i < Converted.Count; i++)
            if (System.Math.Abs(Converted[i].Host - b) < 1e-6)
            {
                (double h, double l) = Converted[i];
                Converted.RemoveAt(i);
                Converted.Add((h, l));
                return l;
            }
        // The key is compared within 1e-6; the local time stored here is what every later match
        // returns.
        Converted.Add((b, a));
        if (Converted.Count > 16) Converted.RemoveAt(0);
        return a;
    }

    private static void Retire(double at, double fade)
    {
        if (_current == null) return;
        _current.FadeOutAndDispose(at, fade);
        Fading.Add(_current);
        _current = null;
    }

    /// <summary>Fades out what plays now over <paramref name="fade"/> seconds and forgets the last state.</summary>
    public static void StopAll(double fade)
    {
        Retire(SyncClock.Now, fade);
        _haveState = _waitingSync = false;     // don't let the next state look like a duplicate of the one we just killed, nor a held one come back
    }

    /// <summary>Halts the current voice and every fading one.</summary>
    public static void Halt()
    {
        _current?.Halt();
        foreach (Voice v in Fading) v.Halt();
    }

    public static void Tick()
    {
        if (_waitingSync && ClockReady)
        {
            // Clearing _haveState stops Apply from rejecting _last as a duplicate of itself.
            _haveState = false;
            Apply(_last);
        }
        double now = SyncClock.Now;
        float volume = PluginConfig.MasterVolume.Value * GameVolumeMul * FocusMul;

        // A voice that returns false has disposed of itself; only the reference is dropped.
        if (_current != null && !_current.Tick(now, volume))
        {
            _current = null;
        }
        // Walking backwards lets RemoveAt leave the unvisited indices unchanged.
        for (int i = Fading.Count - 1; i >= 0; i--)
            if (!Fading[i].Tick(now, volume))
            {
                Fading.RemoveAt(i);
            }
    }
}
