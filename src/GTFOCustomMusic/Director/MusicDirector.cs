using GTFOCustomMusic.Audio;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTFOCustomMusic.Director;

/// <summary>
/// Host-side state machine. Decides the music phase, broadcasts it to clients, and plays the host's own audio.
///
/// States: Idle → Suspense (bed or lead-in) → Combat (stinger → loop) → Cooldown → back to Idle.
/// </summary>
static class MusicDirector
{
    internal static Random Rng = new();

    private static StatePacket _state;

    /// <summary>Testing hook: when non-null, TakeNext uses its pick instead of the queued one.</summary>
    internal static Func<Pool, TrackDef> PickOverride;

    private static TrackDef _track, _lastTrack;
    /// <summary>
    /// Starting at negative infinity lets every event count before the first quiet point.
    /// </summary>
    private static double _cooldownEnd, _combatSince, _quietSince = double.NegativeInfinity, _trackSince, _lastEnd;
    private static double _lastLoopAnchor, _lastSuspenseAnchor;
    private static int _resumes;
    private const int MaxResumes = 2;
    private static double _resumeLoop, _resumeSuspense;
    private const int LeadInRunOnBars = 8;
    private const double LeadInRunOnSeconds = 15d;
    private const double MaxQuantizeWait = 2.5;
    private static bool _pendingReset; // a Reset flag waiting to ride the next broadcast (see OnLevelStart)
    private static bool _lastMeme, _seriousEpisode;
    private static readonly Dictionary<Pool, TrackDef> Next = new(); // the already-picked next track per pool
    private static readonly Dictionary<Pool, uint> LastPicked = new(); // remembered pick per pool: shuffled decks would hand back the same track
    /// <summary>
    /// Each run starts from a different point. The mask keeps the value non-negative and leaves
    /// room before int overflow.
    /// </summary>
    private static int _seq = Environment.TickCount & 0x3FFFFFFF;
    private static bool MemeOk => !_lastMeme && !_seriousEpisode;

    public static Phase Phase => _state.Phase;
    public static Pool Pool => (Pool)_state.Pool;

    /// <summary>The last broadcast packet — late joiners adopt it verbatim (no recomputation at level start).</summary>
    public static StatePacket Current => _state;

    public static void OnLevelStart()
    {
        Engagement.Reset();
        _track = null;
        _state = default;
        // Must be set before the broadcast below, so the Idle packet carries Reset.
        _pendingReset = true;
        _quietSince = double.NegativeInfinity;
        _lastMeme = _seriousEpisode = false;
        _lastTrack = null;
        _resumes = 0;
        Broadcast(Phase.Idle, SyncClock.Now);
        // Queued picks are refreshed after the reset, so memes are allowed again.
        PickNextAll();
    }

    public static void OnLevelEnd()
    {
        Engagement.Reset();
        Engagement.ClearEnemies();
        _track = null;
        _state = default;
    }

    /// <summary>Extraction once the configured trigger has fired, otherwise alarm when hot, otherwise combat.</summary>
    private static Pool DesiredPool =>
        PluginConfig.Extraction.Value == ExtractionTrigger.ExitScan && Engagement.ExitScanStarted
        || PluginConfig.Extraction.Value == ExtractionTrigger.ObjectiveComplete && Engagement.ObjectiveComplete
            ? Pool.Extraction
            : Engagement.Hot ? Pool.Alarm : Pool.Combat;
    // An episode started with a scout nearby isn't promoted to the alarm pool.
    private static Pool EpisodePool => (Pool)(_seriousEpisode && DesiredPool == Pool.Alarm ? _state.Pool : Math.Max(_state.Pool, (byte)DesiredPool));

    private static bool Commit(double now, double since)
    {
        var awake = Engagement.AwakeCount;
        // A recent scream commits on its own, whatever the awake counts.
        if (Engagement.LastScream > since && now - Engagement.LastScream < PluginConfig.ContactWindow.Value) return true;
        var contact = Engagement.LastContact > since && now - Engagement.LastContact < PluginConfig.ContactWindow.Value;
        // When hot, waking enemies don't commit. Only recent contact does.
        if (Engagement.Hot) return contact;
        var woke = Engagement.LastWake > since;
        return awake >= PluginConfig.RoomWakeThreshold.Value && woke || contact && awake >= PluginConfig.ContactMinAwake.Value;
    }

    public static void Tick()
    {
        if (PlaylistStore.Tracks.Count == 0) return;
        var now = SyncClock.Now;
        var lead = PluginConfig.ScheduleLead.Value;
        var awake = Engagement.AwakeCount;
        var hot = Engagement.Hot;
        // Only events after the last episode ended count, so old contacts can't restart music.
        var commit = Commit(now, _quietSince);
        var quiet = now - Engagement.LastActivity;
        // Quiet is measured from the latest of combat start, combat activity and wake, so a fresh
        // combat isn't left at once.
        var soundQuiet = now - Math.Max(_combatSince, Math.Max(Engagement.LastCombatActivity, Engagement.LastWake));

        switch (_state.Phase)
        {
            case Phase.Idle:
                if (commit)
                {
                    StartEpisode();
                    // A resumed loop keeps the previous episode's loop anchor, so its position
                    // carries on.
                    EnterCombat(now + lead, _resumeLoop > 0 ? _resumeLoop : now + lead, 0);
                    _resumeLoop = _resumeSuspense = 0;
                }
                else if (Engagement.LastActivity > _quietSince && quiet < 0.5 || hot)
                {
                    StartEpisode();
                    EnterSuspense(now + lead);
                }
                break;

            case Phase.Suspense:
                if (commit)
                {
                    CommitFromSuspense(now, lead);
                    break;
                }
                // Everything settled down and no scout is near: the episode ends.
                if (!hot && !Engagement.ScoutNearby && quiet > PluginConfig.SuspenseHold.Value
                    && (awake == 0 || quiet > PluginConfig.CombatMaxQuietWithAwake.Value))
                {
                    _quietSince = now;
                    EndEpisode(now + lead);
                    break;
                }
                // The episode's pool moved up to one with tracks and the current track isn't in it: restart suspense with a track from that pool.
                if ((byte)EpisodePool != _state.Pool && !PoolHas(EpisodePool, _track) && PlaylistStore.PoolTracks(EpisodePool).Count > 0)
                {
                    // The pool is set before broadcasting, since EnterSuspense sends _state.Pool.
                    // Resetting _trackSince restarts the rotation timer.
                    _state.Pool = (byte)EpisodePool;
                    _track = TakeNext(EpisodePool, _track);
                    _trackSince = now;
                    EnterSuspense(now + lead);
                    break;
                }
                // The hot flag changed while a lead-in is still playing: re-broadcast so clients pick up the new flag.
                if (hot != ((_state.Flags & StateFlags.Hot) != 0) && _state.LeadInAt > 0 && now + lead < _state.LoopAnchor)
                {
                    Broadcast(Phase.Suspense, now + lead);
                    break;
                }
                break;

            case Phase.Combat:
                var silence = awake == 0 && !hot && soundQuiet > PluginConfig.CombatQuietTime.Value;
                // Enemies still count as awake but nothing has been heard for too long, and no
                // alarm is running.
                var ghost = !Engagement.AlarmActive && soundQuiet > PluginConfig.CombatMaxQuietWithAwake.Value;
                if (silence || ghost)
                {
                    _quietSince = now;
                    _cooldownEnd = now + lead + PluginConfig.CooldownFade.Value;
                    Broadcast(Phase.Cooldown, now + lead);
                    break;
                }
                MaybeSwitchAtBoundary(now, lead);
                break;

            case Phase.Cooldown:
                if (commit)
                {
                    Broadcast(Phase.Combat, now + lead);
                    break;
                }
                // No lead added: the cooldown fade already covered it.
                if (now > _cooldownEnd)
                    EndEpisode(now);
                break;
        }
    }

    /// <summary>Episode over: remember what was playing (Resume window) and drop to Idle.</summary>
    private static void EndEpisode(double at)
    {
        _lastTrack = _track;
        // The end time is taken now, not at the scheduled time, for the SameTrackWindow check.
        _lastEnd = SyncClock.Now;
        _lastLoopAnchor = _state.LoopAnchor;
        _lastSuspenseAnchor = _state.SuspenseAnchor;
        Broadcast(Phase.Idle, at);
        // Cleared after the broadcast, so its log line still names the track that ended.
        _track = null;
    }

    /// <summary>New episode: pick a track. Prefers the one the previous episode ended in when it ended recently, up to
    /// <see cref="MaxResumes"/> times in a row, resuming at its old anchors.</summary>
    private static void StartEpisode()
    {
        var now = SyncClock.Now;
        var pool = DesiredPool;
        _state.Pool = (byte)pool;
        _seriousEpisode = Engagement.ScoutNearby; // scout standing at the door: no memes this episode
        _resumeLoop = _resumeSuspense = 0;

        var resume = _lastTrack;
        // Cleared before checking, so a declined offer can't be taken by a later episode.
        _lastTrack = null; // one-shot offer
        if (resume != null && now - _lastEnd < PluginConfig.SameTrackWindow.Value && PoolHas(pool, resume)
            && !(resume.Meme && _seriousEpisode) && _resumes < MaxResumes)
        {
            _resumes++;
            _track = resume;
            // Old anchors are reused only if they are set and not in the future.
            if (_lastLoopAnchor > 0 && _lastLoopAnchor <= now) _resumeLoop = _lastLoopAnchor;
            if (_lastSuspenseAnchor > 0 && _lastSuspenseAnchor <= now) _resumeSuspense = _lastSuspenseAnchor;
            Plugin.Verbose($"Episode resumes: pool={pool} track={_track.Id} ({now - _lastEnd:F1}s after the last one, {_resumes}/{MaxResumes})");
            return;
        }

        // A fresh pick ends the resume streak.
        _resumes = 0;
        _track = TakeNext(pool, null);
        _trackSince = now;
        Plugin.Verbose($"Episode start: pool={pool} track={_track?.Id}{(_track?.Meme == true ? " (meme)" : "")}{(_seriousEpisode ? " (scout: no memes)" : "")}");
    }

    /// <summary>Suspense: a lead-in into the loop, a suspense bed, or the loop itself, in that order of preference.</summary>
    private static void EnterSuspense(double at)
    {
        if (_track == null) return;
        _state.StingerAt = _state.LeadInAt = _state.SuspenseAnchor = _state.LoopAnchor = 0;
        // When resuming, the lead-in is skipped so the remembered anchors are honoured.
        if (_track.LeadInFile != null && (!_track.LeadInAlarmOnly || Engagement.Hot) && _resumeLoop <= 0 && _resumeSuspense <= 0)
        {
            _state.LeadInAt = at;
            _state.LoopAnchor = at + _track.LeadInSeconds;
        }
        else if (_track.SuspenseFile != null)
        {
            _state.SuspenseAnchor = _resumeSuspense > 0 ? _resumeSuspense : at;
        }
        else if (_resumeLoop > 0)
        {
            _state.LoopAnchor = _resumeLoop;
        }
        else
        {
            _state.LoopAnchor = at;
        }
        // Resume anchors are used once.
        _resumeLoop = _resumeSuspense = 0;
        Broadcast(Phase.Suspense, at);
    }

    private static void EnterCombat(double at, double loopAnchor, double stingerAt, double leadInAt = 0)
    {
        if (_track == null) return;
        _state.LoopAnchor = loopAnchor;
        _state.StingerAt = stingerAt;
        _state.LeadInAt = leadInAt;
        Broadcast(Phase.Combat, at);
    }

    private static void CommitFromSuspense(double now, double lead)
    {
        var at = now + lead;
        var scream = Engagement.LastScream > _quietSince && now - Engagement.LastScream < PluginConfig.ContactWindow.Value;
        var use = PluginConfig.Stingers.Value;
        var stinger = _track.StingerFile != null && (use == StingerUse.Always || use == StingerUse.ScoutScream && scream);
        var leadInEnd = _state.LeadInAt > 0 ? _state.LoopAnchor : 0;
        if (leadInEnd > at)
        {
            // A lead-in is still playing: let it run on into the loop when its end is close enough.
            var bar = _track.BarSeconds;
            var runOn = stinger ? _track.StingerSeconds : bar > 0 ? LeadInRunOnBars * bar : LeadInRunOnSeconds;
            // If the lead-in ends within the run-on (the stinger length, 8 bars, or 15 s), it
            // finishes on its own. The 0.05 s absorbs rounding.
            if (leadInEnd - at <= runOn + 0.05)
            {
                // Passing the old LeadInAt keeps the lead-in playing, and the loop starts at its
                // natural end.
                EnterCombat(at, leadInEnd, 0, _state.LeadInAt);
                return;
            }
            // Otherwise cut on the next bar of the lead-in, unless that's too far away.
            var cut = bar > 0 ? leadInEnd - Math.Floor((leadInEnd - at) / bar) * bar : at;
            if (cut - at > MaxQuantizeWait) cut = at;
            if (stinger)
            {
                // The stinger starts at the cut, and the loop follows once the stinger is over.
                EnterCombat(cut, cut + _track.StingerSeconds, cut);
                return;
            }
            EnterCombat(cut, cut, 0);
            return;
        }

        at = QuantizeToBar(at);
        if (stinger)
        {
            EnterCombat(at, at + _track.StingerSeconds, at);
            return;
        }
        // A suspense bed is playing, so the loop starts fresh at the quantized time instead of at
        // a stale anchor.
        if (_state.SuspenseAnchor > 0)
        {
            EnterCombat(at, at, 0);
            return;
        }
        EnterCombat(at, _state.LoopAnchor, 0);
    }

    /// <summary>Moves <paramref name="t"/> to the next bar of whatever is playing (suspense bed or loop), if that's
    /// within <see cref="MaxQuantizeWait"/>.</summary>
    private static double QuantizeToBar(double t)
    {
        var suspense = _state.SuspenseAnchor > 0;
        var bar = suspense ? _track.SuspenseBarSeconds : _track.BarSeconds;
        var period = suspense ? _track.SuspensePeriod : _track.LoopPeriod;
        if (bar <= 0 || period <= 0) return t;
        var anchor = suspense ? _state.SuspenseAnchor : _state.LoopAnchor;
        // Whole loop periods are counted from the anchor, and never negative, so a t before the
        // anchor stays in the first period. Example: anchor 100, period 32, t 150 gives
        // periodStart 132; with FirstBeat 0.5 and bar 2 the next bar is 150.5, 0.5 s away, so it
        // is used.
        var periodStart = anchor + Math.Max(0, Math.Floor((t - anchor) / period)) * period;
        var firstBeat = periodStart + _track.FirstBeat;
        // The bar is capped at the first beat of the next period, so the result never runs past
        // the loop's seam.
        var next = Math.Min(firstBeat + Math.Max(0, Math.Ceiling((t - firstBeat) / bar)) * bar, periodStart + period + _track.FirstBeat);
        return next - t < MaxQuantizeWait ? next : t;
    }

    /// <summary>Near the end of a loop pass: switch to a new track when the pool changed or the track has played long enough.</summary>
    private static void MaybeSwitchAtBoundary(double now, double lead)
    {
        var period = _track.LoopPeriod;
        var anchor = _state.LoopAnchor;
        if (now < anchor) return;
        var pass = (long)Math.Floor((now - anchor) / period);
        var boundary = anchor + (pass + 1) * period;
        var left = boundary - now;
        // Acts only in the last 1.5 s before a seam. A seam closer than the schedule lead is
        // skipped, and the next pass gets another chance.
        if (left > 1.5 || left < lead) return;

        var pool = EpisodePool;
        var rotateAfter = PluginConfig.RotateAfter.Value;
        var poolChange = (byte)pool != _state.Pool && !PoolHas(pool, _track);
        // Extraction never rotates, and rotation needs a second track to rotate to.
        var rotate = pool != Pool.Extraction && rotateAfter > 0 && now - _trackSince >= rotateAfter && PlaylistStore.PoolTracks(pool).Count > 1;
        if (!poolChange && !rotate) return;

        var next = TakeNext(pool, _track);
        // No usable or different pick: keep the current track and try again at a later seam.
        if (next == null || next == _track) return;
        Plugin.Verbose($"Loop seam switch {_track.Id} -> {next.Id}{(next.Meme ? " (meme)" : "")} after {now - _trackSince:F0}s{(poolChange ? " (pool)" : "")}");
        _track = next;
        _trackSince = now;
        _state.Pool = (byte)pool;
        // The new track's loop is anchored on the old loop's seam, so the switch is heard on the
        // boundary.
        _state.LoopAnchor = boundary;
        _state.StingerAt = _state.LeadInAt = 0;
        _state.SuspenseAnchor = 0;
        Broadcast(Phase.Combat, boundary, StateFlags.BoundarySwitch);
    }

    private static bool PoolHas(Pool pool, TrackDef t) => t != null && PlaylistStore.PoolTracks(pool).Contains(t);

    /// <summary>Takes the queued pick for the pool (or a fresh one when it can't be used) and queues the next.</summary>
    private static TrackDef TakeNext(Pool pool, TrackDef exclude)
    {
        var track = PickOverride?.Invoke(pool);
        // A queued pick is dropped if it is the excluded track, has left the pool, or is a meme
        // while memes aren't allowed.
        if (track == null && (!Next.TryGetValue(pool, out track) || track == exclude || !PoolHas(pool, track) || track.Meme && !MemeOk))
            track = Pick(pool, exclude, MemeOk);
        if (track == null) return null;

        LastPicked[pool] = track.Key;
        _lastMeme = track.Meme;
        // No meme right after a meme: requeue other pools' meme picks.
        foreach (var other in Next.Keys.ToList())
        {
            // Queued entries may be null, hence the null-conditional.
            if (other != pool && track.Meme && Next[other]?.Meme == true)
                Next[other] = Pick(other, track, false);
        }
        // After a meme, the next queued pick for this pool is never a meme.
        Next[pool] = Pick(pool, track, !track.Meme);
        SendPreloads(track);
        return track;
    }

    private static TrackDef Pick(Pool pool, TrackDef exclude, bool memeOk)
    {
        var chance = pool switch
        {
            Pool.Alarm => PluginConfig.MemeChanceAlarm.Value,
            Pool.Extraction => PluginConfig.MemeChanceExtraction.Value,
            _ => PluginConfig.MemeChanceCombat.Value,
        };
        var meme = memeOk && Rng.NextDouble() < chance;
        var all = PlaylistStore.PoolTracks(pool).Where(t => t.Meme == meme).ToList();
        // If no track matches the meme roll, non-memes are tried, then every track in the pool.
        if (all.Count == 0) all = PlaylistStore.PoolTracks(pool).Where(t => !t.Meme).ToList();
        if (all.Count == 0) all = PlaylistStore.PoolTracks(pool);
        // The last pick is held back, except in pools of one or two tracks. Example: with tracks A
        // and B, excluding A and last pick B, nothing would be left.
        var candidates = all.Where(t => t != exclude && (!LastPicked.TryGetValue(pool, out var last) || t.Key != last || all.Count <= 2)).ToList();
        if (candidates.Count == 0) candidates = all;
        return candidates.Count != 0 ? candidates[Rng.Next(candidates.Count)] : null;
    }

    private static void PickNextAll()
    {
        foreach (Pool pool in Enum.GetValues(typeof(Pool)))
        {
            if (!Next.TryGetValue(pool, out var queued) || !PoolHas(pool, queued) || queued.Meme && !MemeOk)
                Next[pool] = Pick(pool, null, MemeOk);
        }
        SendPreloads();
    }

    /// <summary>Tracks worth having decoded: the extra one, the current one and every queued pick.</summary>
    public static IEnumerable<TrackDef> PreloadSet(TrackDef extra = null) =>
        new[] { extra, _track }.Concat(Next.Values).Where(t => t != null).Distinct();

    private static void SendPreloads(TrackDef extra = null)
    {
        foreach (var t in PreloadSet(extra))
        {
            ClipCache.Request(t);
            MusicNet.SendPreload(t.Key);
        }
    }

    private static void Broadcast(Phase phase, double at, StateFlags flags = StateFlags.None)
    {
        // _combatSince is set only when combat is entered from another phase, not on re-broadcasts
        // or seam switches.
        if (phase == Phase.Combat && _state.Phase != Phase.Combat) _combatSince = SyncClock.Now;
        _state.Seq = ++_seq;
        _state.Phase = phase;
        _state.PhaseAt = at;
        // Idle packets, or a missing track, send track key 0.
        _state.Track = phase != Phase.Idle ? _track?.Key ?? 0 : 0;
        _state.PlaylistHash = PlaylistStore.Hash;
        _state.Flags = flags | (_pendingReset ? StateFlags.Reset : StateFlags.None) | (Engagement.Hot ? StateFlags.Hot : StateFlags.None);
        _pendingReset = false;
        if (phase == Phase.Idle)
            _state.LoopAnchor = _state.SuspenseAnchor = _state.StingerAt = _state.LeadInAt = 0;

        Plugin.Verbose($"-> {phase} track={_track?.Id} pool={(Pool)_state.Pool} at+{at - SyncClock.Now:F2}s awake={Engagement.AwakeCount} alarm={Engagement.AlarmActive}");
        // The same wire packet goes to clients and to the host's own player.
        var wire = SyncClock.ToWire(_state);
        MusicNet.SendState(wire);
        MusicPlayer.Apply(wire);
    }
}
