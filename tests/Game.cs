/*
 * Sets up the whole game once per test process: a temporary game folder with generated WAV tones,
 * a playlist holding both good and broken entries, a config file, the plug-in's Load, and console
 * output captured into Log. Lobby, Level and Combat then put the game into known states, and each
 * of them first resets the settings to short fades and holds. RunUntil advances in real wall-clock
 * time, polling the network and running one engine frame about every 5 ms. The plug-in and engine
 * state are static and shared across tests, which is why parallel test runs are turned off.
 */
using System.Diagnostics;
using System.Text;
using Agents;
using BepInEx;
using Enemies;
using GameEvent;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using GTFOCustomMusic.Director;
using Player;
using SNetwork;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GTFOCustomMusic.Tests;

/// <summary>The game as the example program plays it: a game folder with a playlist, the plug-in loaded once,
/// and Unity frames run in real time.</summary>
static class Game
{
    /// <summary>
    /// The process id in the folder name keeps separate test processes from sharing one folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"gtfocm-{Environment.ProcessId}");
    public static string Music => Path.Combine(Root, "BepInEx", "config", "GTFOCustomMusic");
    public static string Cfg => Path.Combine(Root, "BepInEx", "config", "dev.privifen.GTFOCustomMusic.cfg");
    public static readonly PlayerAgent Local = new(SNet.LocalPlayer, true);
    static readonly StringWriter Out = new();
    static bool _started;

    /// <summary>
    /// Tee writes under the same lock, and console output can come from any thread.
    /// </summary>
    public static string Log { get { lock (Out) return Out.ToString(); } }

    public static void Start()
    {
        // Every test calls Start, directly or through Lobby, but only the first call builds
        // anything.
        if (_started) return;
        _started = true;
        Directory.CreateDirectory(Music);
        // The first pair makes the tuples hold doubles, so the integer durations convert. The
        // lengths matter to the tests: b.wav's 3 s sets the loop seam and status period, and a.wav
        // is 4 s.
        foreach (var (name, secs) in new[] { ("a", 4.0), ("ai", 2), ("b", 3), ("bs", 2), ("c", 3), ("cs", 0.5), ("j", 1), ("boot", 1) })
            File.WriteAllBytes(Path.Combine(Music, name + ".wav"), Wav(secs));
        // This is only a text tag, not audio; the loader rejects it by extension and logs that.
        File.WriteAllText(Path.Combine(Music, "song.mp3"), "ID3");
        // Seven one-tenth-second tracks, e1 to e7, with empty Pools, which the cache test uses to
        // fill the cache. The doubled braces give literal braces inside the interpolated string.
        var extra = string.Concat(Enumerable.Range(1, 7).Select(i => $",{{\"Id\":\"e{i}\",\"Loop\":\"e{i}.wav\",\"Pools\":[]}}"));
        foreach (var i in Enumerable.Range(1, 7)) File.WriteAllBytes(Path.Combine(Music, $"e{i}.wav"), Wav(0.1));
        // The last four base entries are broken on purpose: a missing file, an mp3, a missing Id
        // and a duplicate alpha. LoadTests checks that each one is logged as left out.
        File.WriteAllText(Path.Combine(Music, "playlist.json"), """
            { "BootSound": "boot.wav", "BootVolume": 0.5, "Tracks": [
              { "Id": "alpha", "Loop": "a.wav", "LeadIn": "ai.wav", "Bpm": 120 },
              { "Id": "bravo", "Loop": "b.wav", "Suspense": "bs.wav", "Pools": ["Combat", "Alarm"], "Volume": 0.5 },
              { "Id": "charlie", "Loop": "c.wav", "Stinger": "cs.wav", "SuspenseLayer": "c.wav", "MuffleSuspenseLayer": true, "Pools": ["Alarm", "Extraction"] },
              { "Id": "joke", "Loop": "j.wav", "Meme": true },
              { "Id": "lost", "Loop": "missing.wav" },
              { "Id": "mp3", "Loop": "song.mp3" },
              { "Loop": "a.wav" },
              { "Id": "alpha", "Loop": "b.wav" }
            """ + extra + "]}");
        // A player's edits, read back at load.
        File.WriteAllText(Cfg, "[Detection]\nRoomWakeThreshold = 3\n\n[Debug]\nVerboseSignals = true\n");
        // Set before Load, so the plug-in finds its config and music folder under the temporary
        // root.
        Paths.GameRootPath = Root;
        // Redirected before Load, so the load messages also end up in Log.
        Console.SetOut(new Tee(Out));
        new Plugin().Load();
        // The game's volumes are set to 1, so a source's volume equals the track volume the tests
        // assert.
        CellSettingsApply.ApplyMasterVolume(1f);
        CellSettingsApply.ApplyMusicVolume(1f);
        // The playlist loads in the background; this waits up to 10 s for its summary line.
        Assert.True(RunUntil(() => Log.Contains("Playlist: "), 10));
        Run(0.1);
        Settings();
    }

    /// <summary>Short fades and holds, so a test doesn't wait for them.</summary>
    public static void Settings()
    {
        PluginConfig.SuspenseFadeIn.Value = PluginConfig.SuspenseFadeOut.Value = 0.2f;
        PluginConfig.CooldownFade.Value = 0.3f;
        PluginConfig.CombatQuietTime.Value = 0.2f;
        PluginConfig.SuspenseHold.Value = 0.5f;
        PluginConfig.TrackCrossfade.Value = 0.4f;
        // A zero window makes every episode choose its track anew, unless a test raises it.
        PluginConfig.SameTrackWindow.Value = 0f;
        PluginConfig.MemeChanceCombat.Value = PluginConfig.MemeChanceAlarm.Value = PluginConfig.MemeChanceExtraction.Value = 0f;
        PluginConfig.MasterVolume.Value = 1f;
        PluginConfig.Stingers.Value = StingerUse.ScoutScream;
        PluginConfig.ShowOverlay.Value = false;
        PluginConfig.VerboseSignals.Value = true;
        CellSettingsApply.ApplyMasterVolume(1f);
    }

    /// <summary>Out of any level, with no music left sounding.</summary>
    public static void Lobby()
    {
        Start();
        Settings();
        // Restored in case a test left the game paused; LobbyTests sets the time scale to 0.
        Time.timeScale = 1f;
        Engine.Focus(true);
        GameStateManager.ChangeState(eGameStateName.Lobby);
        Run(0.05);
        // A state a test applied out of a level: no level end fades it.
        GTFOCustomMusic.Audio.MusicPlayer.StopAll(0.1);
        // Waits, by the default of 3 s, until no source with '#' in its name remains, so the next
        // test starts without sound.
        Assert.True(RunUntil(() => !Engine.Sources.Any(s => s.name.Contains('#'))));
    }

    /// <summary>A fresh level whose episodes play <paramref name="track"/> where its pool allows.</summary>
    public static void Level(string? track = null)
    {
        Lobby();
        // null! clears the override. Otherwise the override gives the named track only when the
        // asked pool holds it, and null when it does not.
        MusicDirector.PickOverride = track == null ? null! : pool => PlaylistStore.PoolTracks(pool).FirstOrDefault(t => t.Id == track)!;
        GameStateManager.ChangeState(eGameStateName.InLevel);
        Run(0.05);
    }

    public static void Run(double seconds) => RunUntil(() => false, seconds);

    /// <summary>Runs frames until <paramref name="done"/>; false when time ran out first.</summary>
    public static bool RunUntil(Func<bool> done, double timeout = 3)
    {
        var clock = Stopwatch.StartNew();
        // Real time, not frame count: at 5 ms sleeps, a 3 s timeout runs at most about 600 frames.
        while (clock.Elapsed.TotalSeconds < timeout)
        {
            // The condition is checked before each frame, so one that is already true costs no
            // frame. It is checked once more after time runs out.
            if (done()) return true;
            SNet.Poll();
            Engine.Frame();
            Thread.Sleep(5);
        }
        return done();
    }

    public static List<EnemyAgent> Spawn(int n)
    {
        // ToList makes Setup run exactly once on each enemy; a lazy Select would create new
        // enemies on every enumeration.
        var list = Enumerable.Range(0, n).Select(_ => new EnemyAgent()).ToList();
        list.ForEach(e => e.Setup());
        return list;
    }

    public static void Wake(IEnumerable<EnemyAgent> enemies)
    {
        foreach (var e in enemies) e.AI.ModeChange(AgentMode.Agressive);
    }

    /// <summary>A level in combat on <paramref name="track"/>, from a loud start.</summary>
    public static List<EnemyAgent> Combat(string track)
    {
        Level(track);
        var enemies = Spawn(3);
        Wake(enemies);
        // Waits both for the Combat phase and for the track's loop clip to actually sound.
        Assert.True(RunUntil(() => MusicDirector.Phase == Phase.Combat && Sound(PlaylistStore.Tracks.First(t => t.Id == track).Loop) != null));
        return enemies;
    }

    public static void Post(eGameEvent e, PlayerAgent? player = null) => GameEventManager.PostEvent(e, player ?? Local, 0f, "", null);

    /// <summary>The clip's position and volume where a source sounds it now.</summary>
    public static (double Pos, float Volume)? Sound(string clip)
    {
        // dspTime is read once, so every source is measured at the same instant.
        var dsp = AudioSettings.dspTime;
        foreach (var s in Engine.Sources)
            if (s.clip?.name == clip && s.PositionAt(dsp) is { } pos) return (pos, s.volume);
        return null;
    }

    public static TrackDef Track(string id) => PlaylistStore.Tracks.First(t => t.Id == id);

    /// <summary>Mono 16-bit WAV of a 220 Hz tone at 8 kHz.</summary>
    public static byte[] Wav(double seconds, int bits = 16, int format = 1, Func<int, double>? sample = null)
    {
        // For example, 0.01 s gives 80 frames; at 16 bits that is 2 bytes each, so 160 data bytes.
        int frames = (int)(seconds * 8000), bytes = bits / 8;
        sample ??= i => 0.5 * Math.Sin(2 * Math.PI * 220 * i / 8000);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size counts what follows it: the 36 header bytes after it plus the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // A 16-byte fmt chunk: format 1 for integer PCM or 3 for float, one channel, 8000 Hz, byte
        // rate, block align and bits.
        w.Write(16); w.Write((short)format); w.Write((short)1); w.Write(8000); w.Write(8000 * bytes); w.Write((short)bytes); w.Write((short)bits);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * bytes);
        for (var i = 0; i < frames; i++)
        {
            var v = sample(i);
            // Integer widths scale by their largest value, and 24-bit is written as three
            // little-endian bytes. 8-bit is unsigned around 128, so 0.5 becomes 191.
            if (format == 3) w.Write((float)v);
            else if (bits == 16) w.Write((short)(v * 32767));
            else if (bits == 24) { var x = (int)(v * 8388607); w.Write((byte)x); w.Write((byte)(x >> 8)); w.Write((byte)(x >> 16)); }
            else if (bits == 32) w.Write((int)(v * 2147483647));
            else w.Write((byte)(v * 127 + 128));
        }
        return ms.ToArray();
    }

    /// <summary>The console, kept for assertions.</summary>
    sealed class Tee : TextWriter
    {
        readonly StringWriter _to;
        public Tee(StringWriter to) => _to = to;
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Only these two are overridden; TextWriter's other Write overloads end up in Write(char).
        /// Each write takes the lock that Log also takes.
        /// </summary>
        public override void WriteLine(string? value) { lock (_to) _to.WriteLine(value); }
        public override void Write(char value) { lock (_to) _to.Write(value); }
    }
}
