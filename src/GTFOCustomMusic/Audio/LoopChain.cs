using System;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using UnityEngine;

namespace GTFOCustomMusic.Audio;

// A chain of 2 AudioSources that play the same file over and over, the second
// starting exactly where the first's timeline ends, DSP-scheduled against the sample
// clock. Period may be shorter than the file; the file's tail then rings out past
// the next iteration's start.
internal sealed class LoopChain
{
    private const double ScheduleAhead = 0.5;
    private const double StartSlack = 0.05;

    private readonly AudioFile _file;
    private readonly Slot[] _slots = new Slot[2];
    private readonly long _maxIterations;

    private long _nextIter = -1;        // next iteration to schedule, -1 = first call picks
    private double _endAt = double.PositiveInfinity;

    public Ramp Gain = Ramp.Const(1f);
    public float Layer = 1f;

    public double Anchor { get; }       // local time iteration 0 starts at (file position 0)
    public double Period { get; }

    public LoopChain(Transform parent, AudioFile file, double anchor, double period, long maxIterations = long.MaxValue)
    {
        _file = file;
        Anchor = anchor;
        Period = period;
        _maxIterations = maxIterations;
        for (int i = 0; i < 2; i++)
        {
            GameObject go = new($"{file.Name}#{i}") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(parent, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;           // iterations are scheduled, not looped
            src.spatialBlend = 0;       // always 2D
            src.priority = 0;           // highest priority
            src.bypassReverbZones = true;
            src.volume = 0;
            _slots[i] = new Slot { Go = go, Src = src };
        }
    }

    public double EndAt => _endAt;
    // True once neither slot can possibly hold an unplayed iteration any more.
    public bool Finished(double now) => now > _endAt + (_file.Seconds - Period) + 0.25
                                     || now > Anchor + _maxIterations * Period + (_file.Seconds - Period) + 0.25;

    /// <summary>No iteration may start at or after t.</summary>
    public void EndAtTime(double t)
    {
        if (t < _endAt) _endAt = t;
        // Anything already scheduled on or past the new end has not sounded; cut it.
        foreach (Slot s in _slots) if (!double.IsNaN(s.Start) && s.Start >= _endAt - 1e-4) { s.Src.Stop(); s.Start = double.NaN; }
    }

    public void Halt()
    {
        foreach (Slot s in _slots) { s.Src.Stop(); s.Start = double.NaN; }
        _nextIter = -1;
    }

    /// <summary>Called every frame with the local clock. Volume 0 is allowed (silent hold).</summary>
    public void Tick(double now, float volume)
    {
        AudioClip? clip = ClipCache.Get(_file);
        if (clip == null) return;          // still decoding/uploading - try next frame

        if (_nextIter < 0)
        {
            // Join mid-phase: iteration boundaries are at absolute times from Anchor,
            // so a late join lands mid-file instead of restarting from 0. Using the
            // phase-start anchor keeps every client on the same boundaries.
            double around = now + StartSlack;
            // Example: Anchor 10, Period 4, now 17.97: around 18.02, k 2, t0 18, and the slot
            // starts 0.02 s into the file.
            long k = around < Anchor ? 0 : (long)Math.Floor((around - Anchor) / Period);
            // Every allowed iteration is already past: nothing more is scheduled from this chain.
            if (k >= _maxIterations) { _nextIter = _maxIterations; return; }
            double t0 = Anchor + k * Period;
            // Slots alternate by iteration parity, so one iteration's tail keeps ringing on one
            // slot while the next starts on the other.
            if (t0 < _endAt) Play(_slots[k & 1], clip, t0, Math.Max(t0, around));
            _nextIter = k + 1;
        }

        double t = Anchor + _nextIter * Period;
        // At most one iteration is scheduled per frame, and only within ScheduleAhead of its
        // start.
        if (_nextIter < _maxIterations && t < _endAt && t - now < ScheduleAhead)
        {
            Play(_slots[_nextIter & 1], clip, t, t);
            _nextIter++;
        }

        float v = volume * Layer * Gain.Eval(now);
        foreach (Slot s in _slots) s.Src.volume = v;
    }

    // Schedules the iteration starting at start to sound from begin on.
    private void Play(Slot s, AudioClip clip, double start, double begin)
    {
        // This slot last held iteration n-2; stopping it cuts any tail still sounding longer than
        // one Period.
        s.Src.Stop();
        s.Src.clip = clip;
        // A late join seeks into the file.
        int pos = (int)Math.Round((begin - start) * _file.Rate);
        // A begin past the file's end (Period longer than the file) would give an out-of-range
        // position; the clamp keeps it inside the clip.
        s.Src.timeSamples = Math.Clamp(pos, 0, (int)_file.Frames - 1);
        s.Src.PlayScheduled(SyncClock.ToDsp(begin));
        s.Start = start;
    }

    public void Destroy()
    {
        foreach (Slot s in _slots)
        {
            if (s.Src != null) s.Src.Stop();
            if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
        }
    }

    private sealed class Slot
    {
        public GameObject Go;
        public AudioSource Src;
        public double Start = double.NaN;
    }
}
