using System;
using System.Collections.Generic;
using System.Linq;
using Agents;
using Enemies;
using GTFOCustomMusic.Net;
using LevelGeneration;

namespace GTFOCustomMusic.Director;

/// <summary>Combat tracking read by the music director: alarms, reactors, awakened enemies,
/// wave enemies, and the objective/extraction flags. Polled on a cheap timer; cleared per level.</summary>
internal static class Engagement
{
    private sealed class Tracked
    {
        public EnemyAgent? Agent;
        public bool Awake;
        public bool Wave;
        public bool Seen;
    }

    // ---- networked state
    public static double LastActivity { get; private set; } = double.NegativeInfinity; // any combat-shaped event
    public static double LastContact { get; private set; } = double.NegativeInfinity;  // a human's gunfire/melee or an attack that hurt
    public static double LastCombatActivity { get; private set; } = double.NegativeInfinity;
    public static double LastWake { get; private set; } = double.NegativeInfinity;     // an enemy just got angry
    public static double LastScout { get; private set; } = double.NegativeInfinity;    // last seen Gardener / Shadow (networked for the channel gate)
    public static bool ScoutNearby => SyncClock.Now - LastScout < PluginConfig.ScoutHold.Value;
    public static double LastScream { get; private set; } = double.NegativeInfinity;   // a Gardener alarm struck a player (networked)

    public static bool SurvivalMusic { get; private set; }   // GTFO's folder-5 "state not found"/survival track
    public static bool ObjectiveComplete { get; private set; }
    public static bool ExitScanStarted { get; private set; }
    public static int AwakeCount { get; private set; }
    public static int WaveAlive { get; private set; }

    /// <summary>Alarm sound, start-to-stop: picked up from a GTFO alarm puzzle or a reactor overload
    /// (which is on only while the player is punching in the commands).</summary>
    public static bool AlarmActive => Alarms.Count > 0 || SurvivalMusic;

    /// <summary>"Combat is still happening" for the escape ladder. Wave enemies never put a level
    /// into combat by themselves, so their survivors don't count once the initial burst is over;
    /// other layers' awake enemies do, and gunfire/fresh contact always does.</summary>
    public static bool Hot =>
        AlarmActive
        || SyncClock.Now - LastScream < ScreamHold
        || (WaveAlive > 0 && SyncClock.Now - Math.Max(_alarmEndedAt, LastCombatActivity) < WaveLinger);

    private static readonly HashSet<nint> Alarms = new();
    private static double _alarmEndedAt = double.NegativeInfinity;

    public static void Reset()
    {
        Alarms.Clear();
        // Every time is sent to minus infinity so no hold from the previous level carries over.
        _alarmEndedAt = LastScream = LastScout = LastWake = LastCombatActivity = LastContact = LastActivity = double.NegativeInfinity;
        _wasAlarm = false;
        ExitScanStarted = ObjectiveComplete = SurvivalMusic = false;
        WaveAlive = AwakeCount = 0;
        ResetEnemies();
    }

    /// <summary>Only enemies that existed <i>before</i> wave 1 spawned count as the level's own
    /// activity — everything spawned after the warden countdown (normal spawns and the wave,
    /// which share the same agent factory) can arrive awake and would otherwise strand the
    /// escalation ladder.</summary>
    private static void ResetEnemies()
    {
        _levelStart = SyncClock.Now;
        // Awake flags are cleared but Wave flags and the tracked enemies are kept; spawns from now
        // on are judged against the new _levelStart.
        foreach (var t in Enemies.Values) t.Awake = false;
        foreach (var pointer in Reactors.Keys.ToList())
            Reactors[pointer] = (Reactors[pointer].Reactor, eReactorStatus.Inactive_Idle);
    }

    /// <summary>One signal from a player's local detection.</summary>
    public static void Signal(SignalKind kind, ushort enemy, string from)
    {
        var now = SyncClock.Now;
        Plugin.Verbose($"Signal {kind} enemy={enemy} from={from} awake={AwakeCount} wave={WaveAlive} alarm={AlarmActive}");
        LastActivity = now;
        switch (kind)
        {
            case SignalKind.MeleeAwake:
            case SignalKind.GunHit:
            case SignalKind.PlayerHurt:
                LastContact = now;
                LastCombatActivity = now;
                break;
            // Gardener screams are networked precisely so every player's music reacts.
            case SignalKind.ScoutDetect:
                LastScout = now;
                break;
            case SignalKind.ScoutDead:
                LastScout = double.NegativeInfinity; // its network id is dead — the channel gate no longer pins it
                break;
            case SignalKind.ScoutScream:
                LastScream = now;
                LastCombatActivity = now;
                break;
            // These count as activity only, never as combat or contact.
            case SignalKind.StealthHit:
            case SignalKind.WaveSpawned:
                break;
            default:
                LastCombatActivity = now;
                break;
        }
    }

    /// <summary>GTFO alarm puzzle sound start/stop.</summary>
    public static void AlarmPuzzle(nint puzzle, bool active)
    {
        // A repeated start, or a stop for a puzzle never started, changes nothing and is ignored.
        if (!(active ? Alarms.Add(puzzle) : Alarms.Remove(puzzle))) return;
        LastActivity = SyncClock.Now;
        NoteAlarmState();
        Plugin.Verbose($"Alarm puzzle {(active ? "started" : "ended")} ({Alarms.Count} active, {WaveAlive} wave enemies alive)");
    }

    /// <summary>Reactor overload: alarm audible for as long as the startup is actually running.
    /// Polled, because the event-driven path drops the sound stop when the reactor is built
    /// mid-startup (boots loaded late) and nothing fires OnReactorStateChange again.</summary>
    public static void Reactor(nint reactor, string status, bool active)
    {
        // Every call is logged, but the alarm state and activity change only when the set actually
        // changed.
        var changed = active ? Alarms.Add(reactor) : Alarms.Remove(reactor);
        Plugin.Verbose($"Reactor {status}: alarm {(active ? "on" : "off")} ({Alarms.Count} active, {WaveAlive} wave enemies fighting)");
        if (!changed) return;
        LastActivity = SyncClock.Now;
        NoteAlarmState();
    }

    public static void ExitScan()
    {
        if (ExitScanStarted) return;
        ExitScanStarted = true;
        LastActivity = SyncClock.Now;
        Plugin.Verbose("Extraction scan started -> extraction context");
    }

    /// <summary>All alarm-port objectives count as cleared.</summary>
    public static void StopAllAlarms()
    {
        Alarms.Clear();
        NoteAlarmState();
        Plugin.Verbose("All alarms stopped");
    }

    private static bool _wasAlarm;

    private static void NoteAlarmState()
    {
        // Only the switch from alarm to no alarm stamps the end time; this also catches survival
        // music ending, since Tick calls it too.
        if (_wasAlarm && !AlarmActive) _alarmEndedAt = SyncClock.Now;
        _wasAlarm = AlarmActive;
    }

    public static void ReactorBuilt(LG_WardenObjective_Reactor r)
    {
        if (r != null) Reactors[r.Pointer] = (r, eReactorStatus.Inactive_Idle);
    }

    private static void PollReactors()
    {
        // A copy, because the dictionary is written inside the loop.
        foreach (var (pointer, (reactor, last)) in Reactors.ToList())
        {
            // A destroyed reactor is dropped; if it was still in Alarms it stays there until
            // StopAllAlarms or Reset.
            if (reactor == null || reactor.WasCollected) { Reactors.Remove(pointer); continue; }
            var status = reactor.m_currentState.status;
            if (status == last) continue;
            Reactors[pointer] = (reactor, status);
            // Only these statuses count as the alarm running; any other status turns it off.
            var running = status is eReactorStatus.Startup_intro or eReactorStatus.Startup_intense or eReactorStatus.Shutdown_puzzleChaos;
            Reactor(pointer, $"{status} (wave {reactor.m_currentWaveCount})", running);
        }
    }

    public static void ClearEnemies()
    {
        Enemies.Clear();
        Reactors.Clear(); // dead between levels - otherwise a new reactor's first status change reads as an alarm clearing on a next level already running music
        // With _levelStart at plus infinity, no spawn counts as Wave until Reset starts the next
        // level.
        _levelStart = double.PositiveInfinity;
        WaveAlive = AwakeCount = 0;
    }

    public static void EnemySpawned(EnemyAgent enemy)
    {
        if (enemy == null) return;
        // Example: level started at 100; an enemy spawning at 103 is the level's own, one at 106
        // is a wave candidate until Poll sees its first mode.
        Enemies[enemy.Pointer] = new() { Agent = enemy, Wave = SyncClock.Now - _levelStart > WaveSpawnGrace };
    }

    /// <summary>An enemy's AI mode changed: start tracking it if unknown, then poll it right away.</summary>
    public static void EnemyMode(EnemyAgent enemy)
    {
        if (enemy == null) return;
        if (!Enemies.ContainsKey(enemy.Pointer)) EnemySpawned(enemy);
        if (Enemies.TryGetValue(enemy.Pointer, out var t)) Poll(t, SyncClock.Now);
        Recount();
    }

    public static void EnemyGone(EnemyAgent enemy, bool died)
    {
        if (enemy == null || !Enemies.Remove(enemy.Pointer, out var t)) return;
        // Max keeps LastCombatActivity from moving backwards.
        if (died) LastCombatActivity = Math.Max(LastCombatActivity, SyncClock.Now);
        Recount();
        if (t.Awake || t.Wave)
            Plugin.Verbose($"Enemy {enemy.GlobalID} {(died ? "died" : "despawned")}{(t.Wave ? " (wave)" : "")} ({AwakeCount} awake, {WaveAlive} wave)");
    }

    /// <summary>Returns false if the agent is gone (to be removed).</summary>
    private static bool Poll(Tracked t, double now)
    {
        var enemy = t.Agent;
        if (enemy == null || enemy.WasCollected || !enemy.Alive) return false;
        var globalId = enemy.GlobalID;
        var mode = enemy.AI != null ? enemy.AI.m_mode : AgentMode.Off;
        // Classified once, on the first poll with the AI on: a wave candidate that starts out
        // non-aggressive becomes a natural spawn for good.
        if (!t.Seen && mode != AgentMode.Off)
        {
            t.Seen = true;
            if (t.Wave && mode != AgentMode.Agressive) t.Wave = false; // spawned calm = a natural spawn
            if (t.Wave) Plugin.Verbose($"Wave enemy {globalId} spawned ({mode})");
        }
        var awake = mode == AgentMode.Agressive;
        if (awake && !t.Awake)
        {
            LastActivity = now;
            LastWake = now;
            t.Awake = true;
            Plugin.Verbose($"Enemy {globalId} awake{(t.Wave ? " (wave)" : "")}");
        }
        else if (!awake && t.Awake)
        {
            t.Awake = false;
            Plugin.Verbose($"Enemy {globalId} -> {mode}");
        }
        return true;
    }

    private static void Recount()
    {
        var awake = 0;
        var wave = 0;
        foreach (var t in Enemies.Values)
        {
            if (t.Awake) awake++;
            // WaveAlive counts wave enemies that are awake, not every wave enemy alive.
            if (t.Wave && t.Awake) wave++;
        }
        AwakeCount = awake;
        WaveAlive = wave;
    }

    private static readonly Dictionary<nint, Tracked> Enemies = new();
    private static readonly Dictionary<nint, (LG_WardenObjective_Reactor? Reactor, eReactorStatus Status)> Reactors = new();
    private static double _levelStart = double.PositiveInfinity;

    private const double PollInterval = 0.25;
    private const double WaveSpawnGrace = 5.0; // seconds of level where spawns are "the level's own" (objective kill waves)
    private const double WaveLinger = 45.0; // seconds after the last alarm ends before survivors stop counting as combat
    private const double ScreamHold = 20.0; // seconds a Gardener alarm pins the level in combat (cleared at next level)
    private static double _nextPoll;

    public static void Tick()
    {
        var now = SyncClock.Now;
        // Polling runs at most every PollInterval seconds, however often Tick is called.
        if (now < _nextPoll) return;
        _nextPoll = now + PollInterval;

        List<nint>? gone = null;
        // Removal is deferred because the dictionary cannot change while it is enumerated; the
        // list is only allocated when something is gone.
        foreach (var (pointer, t) in Enemies)
            if (!Poll(t, now)) (gone ??= new()).Add(pointer);
        if (gone != null) foreach (var p in gone) Enemies.Remove(p);
        Recount();

        // "Survival state" in GTFO = no warden mission song found for the folder-5 context.
        var music = MusicManager.CurrentState();
        var survival = music is MUS_State.survival or MUS_State.survival_reactor or MUS_State.survival_fail or MUS_State.survival_stealth;
        if (survival != SurvivalMusic) Plugin.Verbose($"GTFO music state {music} (survival={survival})");
        SurvivalMusic = survival;
        // Survival music keeps the level counted as active for as long as it plays.
        if (survival) LastActivity = now;

        PollReactors();
        // Run after the survival and reactor updates so an alarm ending from either is stamped
        // this poll.
        NoteAlarmState();

        var objective = WardenObjectiveManager.CurrentState;
        var complete = objective is { main_status: eWardenObjectiveStatus.WardenObjectiveItemSolved };
        if (complete && !ObjectiveComplete) Plugin.Verbose("Main objective complete -> extraction context");
        // Read afresh every poll, so a status that moves off solved clears ObjectiveComplete
        // again.
        ObjectiveComplete = complete;
    }
}
