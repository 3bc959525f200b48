/*
 * Checks what loading produces: bound and saved settings, applied patches, the runtime component,
 * the parsed playlist with its pools and layers, and the reasons broken entries are left out. It
 * also covers WAV and Ogg decoding, the muffled copy, the clip cache's size and eviction, and the
 * reload key. Most tests use the folder and playlist that Game.Start builds, while the decoding
 * test writes its own files.
 */
using BepInEx.Configuration;
using GTFOCustomMusic.Audio;
using GTFOCustomMusic.Playlist;
using HarmonyLib;
using UnityEngine;

namespace GTFOCustomMusic.Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsSettingsAppliesPatchesAndAddsTheRuntime()
    {
        Game.Start();
        var cfg = File.ReadAllText(Game.Cfg);
        // Every ConfigEntryBase field of PluginConfig must appear as a key in the saved config
        // file.
        foreach (var f in typeof(PluginConfig).GetFields().Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
            Assert.Contains($"\n{f.Name} = ", cfg);
        Assert.Contains("## Combat starts when this many enemies are awake at the same time.", cfg);
        // The value written by Game.Start into the config file replaces the default.
        Assert.Contains("RoomWakeThreshold = 3", cfg);
        Assert.Equal(3, PluginConfig.RoomWakeThreshold.Value);
        // The exact number of methods patched; it changes whenever a patch is added or removed.
        Assert.Equal(17, Harmony.GetAllPatchedMethods().Count());
        Assert.Single(Engine.Components.OfType<MusicRuntime>());
        Assert.Contains("GTFOCustomMusic 1.0.0 loaded", Game.Log);
    }

    [Fact]
    public void PlaylistLoadsTracksPoolsAndMuffledCopiesAndNamesBrokenEntries()
    {
        Game.Start();
        // The broken entries are left out, so the first four tracks are the valid ones in file
        // order.
        Assert.Equal(new[] { "alpha", "bravo", "charlie", "joke" }, PlaylistStore.Tracks.Take(4).Select(t => t.Id));
        Assert.Equal(new[] { "bravo", "charlie" }, PlaylistStore.PoolTracks(Pool.Alarm).Select(t => t.Id));
        var alpha = Game.Track("alpha");
        Assert.Same(alpha, PlaylistStore.Get(alpha.Key));
        // alpha has no SuspenseLayer, yet its layer reads from its own loop file, and its lead-in
        // layer likewise from its lead-in file.
        Assert.Same(alpha.LoopFile, alpha.LayerFile!.Source);
        Assert.Same(alpha.LeadInFile, alpha.LeadInLayerFile!.Source);
        Assert.Equal(1.0, alpha.LeadInCloseSeconds, 3);
        Assert.Null(Game.Track("bravo").LayerFile);
        Assert.Equal("c.wav (muffled)", Game.Track("charlie").LayerFile!.Name);
        Assert.Equal(0.5f, PlaylistStore.BootVolume);
        Assert.Equal("boot.wav", PlaylistStore.Boot!.Name);
        Assert.Contains("(lost) left out: Could not find file", Game.Log);
        Assert.Contains("(mp3) left out: song.mp3: only .ogg and .wav are supported", Game.Log);
        Assert.Contains("(no Id) left out: no Id", Game.Log);
        Assert.Contains("(alpha) left out: duplicate Id", Game.Log);
    }

    [Fact]
    public void MissingPlaylistLeavesItEmptyAndTheSameFilesHashTheSame()
    {
        Game.Lobby();
        var hash = PlaylistStore.Hash;
        var keys = PlaylistStore.Tracks.Select(t => t.Key).ToList();
        // F10 reloads from a folder with no playlist, which leaves the track list empty.
        PluginConfig.MusicFolder.Value = Path.Combine(Game.Root, "nowhere");
        Input.Press(KeyCode.F10);
        Assert.True(Game.RunUntil(() => PlaylistStore.Tracks.Count == 0));
        Assert.Contains("nowhere/playlist.json not found", Game.Log);
        // An empty folder setting goes back to the default music folder.
        PluginConfig.MusicFolder.Value = "";
        Input.Press(KeyCode.F10);
        Assert.True(Game.RunUntil(() => PlaylistStore.Tracks.Count > 0));
        Assert.NotEqual(0u, hash);
        // The same files give the same hash and the same track keys after a reload.
        Assert.Equal(hash, PlaylistStore.Hash);
        Assert.Equal(keys, PlaylistStore.Tracks.Select(t => t.Key));
    }

    [Fact]
    public void WavFormatsAndOggDecode()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var (bits, format) in new[] { (16, 1), (24, 1), (32, 1), (32, 3) })
        {
            // Samples alternate 0.5 and −0.25. At 8 kHz, 0.01 s is 80 samples, in each of the four
            // integer and float layouts.
            File.WriteAllBytes(Path.Combine(dir, "x.wav"), Game.Wav(0.01, bits, format, i => i % 2 == 0 ? 0.5 : -0.25));
            var pcm = AudioFile.Read(dir, "x.wav").Decode();
            Assert.Equal(80, pcm.Length);
            Assert.Equal(0.5, pcm[0], 3);
            Assert.Equal(-0.25, pcm[1], 3);
        }
        File.WriteAllBytes(Path.Combine(dir, "x.wav"), Game.Wav(0.01, 8));
        // 8-bit WAV is rejected when read, not when decoded.
        Assert.Throws<NotSupportedException>(() => AudioFile.Read(dir, "x.wav"));

        var ogg = AudioFile.Read(Path.Combine(AppContext.BaseDirectory, "data"), "tone.ogg");
        // A mono 8 kHz file of 4000 frames, which is half a second.
        Assert.Equal((1, 8000, 4000L), (ogg.Channels, ogg.Rate, ogg.Frames));
        var rms = Rms(ogg.Decode());
        Assert.InRange(rms, 0.25, 0.45);
        // The muffled copy keeps the length and loses the 440 Hz tone above its cutoff.
        var muffled = AudioFile.Muffled(ogg, 100f).Decode();
        Assert.Equal(4000, muffled.Length);
        Assert.True(Rms(muffled) < rms / 4);
    }

    /// <summary>
    /// Measures samples 1000 to 2999, away from both ends of the clip.
    /// </summary>
    static double Rms(float[] pcm) => Math.Sqrt(pcm.Skip(1000).Take(2000).Average(x => (double)x * x));

    [Fact]
    public void CacheUploadsClipsAndKeepsSevenTracksDroppingTheLeastRecentlyUsed()
    {
        Game.Lobby();
        var bravo = Game.Track("bravo");
        ClipCache.Request(bravo);
        Assert.True(Game.RunUntil(() => ClipCache.IsReady(bravo)));
        // The uploaded clip holds exactly the decoded samples.
        Assert.Equal(bravo.LoopFile.Decode(), ClipCache.Get(bravo.LoopFile)!.Data);

        // Pinned, bravo cannot be evicted while the seven e tracks are requested.
        ClipCache.Pin(bravo, true);
        foreach (var i in Enumerable.Range(1, 7)) ClipCache.Request(Game.Track($"e{i}"));
        // Used within the last five seconds: nothing goes yet.
        Assert.Contains("e1.wav:", ClipCache.Describe());
        // After more than five seconds without use, the least recently used track, e1, can go when
        // charlie arrives, which leaves seven tracks.
        Game.Run(5.3);
        ClipCache.Request(Game.Track("charlie"));
        var kept = PlaylistStore.Tracks.Where(t => ClipCache.Describe().Contains(t.Loop + ":")).Select(t => t.Id).ToList();
        ClipCache.Pin(bravo, false);
        Assert.Equal(7, kept.Count);
        Assert.Contains("bravo", kept);
        Assert.Contains("charlie", kept);
        Assert.DoesNotContain("e1", kept);
    }

    [Fact]
    public void ReloadKeyRereadsThePlaylistOnlyWhileNoMusicPlays()
    {
        Game.Lobby();
        var before = Game.Track("alpha");
        Input.Press(PluginConfig.ReloadKey.Value);
        // A reload builds new track objects, so the alpha it finds is a different instance.
        Assert.True(Game.RunUntil(() => PlaylistStore.Tracks.Count > 0 && Game.Track("alpha") != before));
        Assert.Contains("Reloading playlist", Game.Log);

        Game.Combat("bravo");
        // During combat, the reload is refused and logged instead.
        Input.Press(KeyCode.F10);
        Game.Run(0.05);
        Assert.Contains("Not reloading while music is playing", Game.Log);
    }
}
