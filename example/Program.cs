// The game's stand-in: does what BepInEx and GTFO do for the plug-in, and no more. BepInEx constructs Plugin and
// calls Load(); Unity's frame loop then runs (50 frames a second) while a script of game events, one a line on
// standard input, is carried out through the stand-in game's own methods.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Agents;
using BepInEx;
using ChainedPuzzles;
using Enemies;
using GameEvent;
using GTFOCustomMusic;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: gtfo-standin <game folder> < script");
    return 2;
}
// Set before the plug-in is created, since Paths.ConfigPath, where config files are read and
// written, is built from this folder.
Paths.GameRootPath = Path.GetFullPath(args[0]);

new Plugin().Load();
// The game applies its saved settings once it's up.
CellSettingsApply.ApplyMasterVolume(CellSettingsApply.MasterVolume);
CellSettingsApply.ApplyMusicVolume(CellSettingsApply.MusicVolume);

// Standard input is read on a background thread so the frame loop keeps running while no line is
// ready; CompleteAdding at end of input lets the loop below finish, and IsBackground keeps a
// blocked read from holding the process open.
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var local = new PlayerAgent(SNet.LocalPlayer, true);
var enemies = new List<EnemyAgent>();
var alarms = new List<ChainedPuzzleInstance>();
LG_WardenObjective_Reactor? reactor = null;
var clock = Stopwatch.StartNew();
// waitUntil is the clock time before which no further script line runs; nextFrame is when the next
// 20 ms frame is due.
double waitUntil = 0, nextFrame = 0;

while (true)
{
    SNet.Poll();
    // Ready lines run in this pass until a wait moves waitUntil ahead: wait 1.5 read at 2.0 s sets
    // 3.5, and the lines after it run in the first pass at or after 3.5 s.
    while (clock.Elapsed.TotalSeconds >= waitUntil && lines.TryTake(out var line))
    {
        try { Run(line.Trim()); }
        catch (Exception ex) { Console.WriteLine($"[script] {line}: {ex.Message}"); }
    }
    // The loop ends only once input has ended and the last wait has run out, so a closing wait
    // still lets frames play.
    if (lines.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil) break;
    Engine.Frame();
    // Frames are timed from the start, not from the last sleep: if a frame's work took 5 ms the
    // sleep is 15 ms, and when behind no sleep happens, so frames run back to back until caught
    // up.
    nextFrame += 0.02;
    var sleep = nextFrame - clock.Elapsed.TotalSeconds;
    if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
}
Engine.Quit();
return 0;

void Run(string line)
{
    // Empty words are dropped, so extra spacing is harmless; blank lines and lines starting with #
    // do nothing.
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith('#')) return;
    // A missing argument throws, which the frame loop reports with the script line and "missing
    // argument".
    string Arg(int i) => w.Length > i ? w[i] : throw new ArgumentException("missing argument");
    int Count() => w.Length > 1 ? int.Parse(w[1]) : 1;
    T Parse<T>(string s) where T : struct, Enum => Enum.Parse<T>(s, true);
    List<EnemyAgent> Spawn(int n)
    {
        var spawned = Enumerable.Range(0, n).Select(_ => new EnemyAgent()).ToList();
        enemies.AddRange(spawned);
        spawned.ForEach(e => e.Setup());
        return spawned;
    }
    // awake true picks living enemies in Agressive mode, false those in any other mode.
    IEnumerable<EnemyAgent> Alive(bool awake) => enemies.Where(e => e.Alive && (e.AI.m_mode == AgentMode.Agressive) == awake);

    switch (w[0])
    {
        case "wait": waitUntil = clock.Elapsed.TotalSeconds + double.Parse(Arg(1), CultureInfo.InvariantCulture); break;
        case "state": GameStateManager.ChangeState(Parse<eGameStateName>(Arg(1))); break;
        case "key": Input.Press(Parse<KeyCode>(Arg(1))); break;
        case "focus": Engine.Focus(Arg(1) == "on"); break;
        case "pause": Time.timeScale = Arg(1) == "on" ? 0f : 1f; break;
        case "spawn": Spawn(Count()); break;
        // ToList settles which enemies are picked before any of them is changed.
        case "wake": foreach (var e in Alive(false).Take(Count()).ToList()) e.AI.ModeChange(AgentMode.Agressive); break;
        case "sleep": foreach (var e in Alive(true).Take(Count()).ToList()) e.AI.ModeChange(AgentMode.Hibernate); break;
        case "kill": foreach (var e in Alive(true).Concat(Alive(false)).Take(Count()).ToList()) e.OnDead(); break;
        case "event": GameEventManager.PostEvent(Parse<eGameEvent>(Arg(1)), local, 0f, "", null); break;
        case "hurt": GameEventManager.PostEvent(eGameEvent.PlayerHurtGirth, local, 0f, "", null); break;
        case "fall":
            local.Damage.FallDamage(5f);
            GameEventManager.PostEvent(eGameEvent.PlayerHurtGirth, local, 0f, "", null);
            break;
        case "hit" or "melee":
            // The first awake enemy is hit, else the first sleeping one; with none alive the line
            // fails with "no enemy".
            var target = Alive(true).Concat(Alive(false)).FirstOrDefault() ?? throw new InvalidOperationException("no enemy");
            if (w[0] == "hit") target.Damage.BulletDamage(10f, local); else target.Damage.MeleeDamage(10f, local);
            break;
        case "wave":
            // A survival wave: its enemies come in awake.
            Mastermind.TriggerSurvivalWave();
            foreach (var e in Spawn(4)) e.AI.ModeChange(AgentMode.Agressive);
            break;
        // alarm on sounds a new alarm puzzle; alarm with any other argument solves the latest one
        // still active.
        case "alarm" when Arg(1) == "on":
            var puzzle = new ChainedPuzzleInstance { Data = { TriggerAlarmOnActivate = true } };
            alarms.Add(puzzle);
            puzzle.OnStateChange(puzzle.m_state, new pChainedPuzzleState { status = eChainedPuzzleStatus.Active }, false);
            break;
        case "alarm":
            var active = alarms.LastOrDefault(p => p.m_state.status == eChainedPuzzleStatus.Active) ?? throw new InvalidOperationException("no alarm on");
            active.OnStateChange(active.m_state, new pChainedPuzzleState { status = eChainedPuzzleStatus.Solved }, false);
            break;
        case "stopalarms": WardenObjectiveManager.StopAlarms(); break;
        case "reactor" when Arg(1) == "build":
            reactor = new LG_WardenObjective_Reactor();
            reactor.OnBuildDone();
            break;
        case "reactor":
            (reactor ?? throw new InvalidOperationException("no reactor built")).m_currentState.status = Parse<eReactorStatus>(Arg(1));
            break;
        case "music": MusicManager.ChangeState(Parse<MUS_State>(Arg(1))); break;
        case "objective" when Arg(1) == "solved": WardenObjectiveManager.CurrentState.main_status = eWardenObjectiveStatus.WardenObjectiveItemSolved; break;
        case "exitscan": WardenObjectiveManager.OnLocalPlayerStartExpeditionExitScan(); break;
        case "slider" when Arg(1) == "master": CellSettingsApply.ApplyMasterVolume(float.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
        case "slider" when Arg(1) == "music": CellSettingsApply.ApplyMusicVolume(float.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
        case "sound":
            // The AK event is found by its exact field name, and its numeric value is posted as
            // the sound id.
            var field = typeof(AK.EVENTS).GetField(Arg(1)) ?? throw new ArgumentException("no such AK event");
            CellSound.Post(Convert.ToUInt32(field.GetValue(null)));
            break;
        case "gui": foreach (var text in GUI.Drawn) Console.WriteLine($"[gui] {text.Replace("\n", "\n[gui] ")}"); break;
        case "status":
            // dspTime is read once so every source is reported at the same instant; sources not
            // sounding then are left out.
            var dsp = AudioSettings.dspTime;
            Console.WriteLine($"[status] GTFO music volume {CellSettingsApply.MusicVolume:0.###}");
            foreach (var s in Engine.Sources)
                if (s.PositionAt(dsp) is { } pos)
                    Console.WriteLine($"[status] {s.clip!.name} at {pos:F2}s volume {s.volume:0.###}");
            break;
        case "host": SNet.Host(int.Parse(Arg(1))); break;
        case "join": SNet.Join(int.Parse(Arg(1))); break;
        default: Console.WriteLine($"[script] not understood, skipped: {line}"); break;
    }
}
