/*
 * Drives the music player with host state packets on a simulated game clock and checks the sound
 * sources it produces by name, position and volume. Apply stamps each packet with the next
 * sequence number and the Reset flag, converts it with SyncClock.ToWire and hands it to
 * MusicPlayer.Apply; RunTo then advances the game until the sync clock reaches a given time. The
 * tests cover phase changes, lead-ins, stingers, pausing, volume scaling, focus loss and the boot
 * sound.
 */
using GTFOCustomMusic.Audio;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using UnityEngine;

namespace GTFOCustomMusic.Tests;

public class PlaybackTests
{
    /// <summary>
    /// Shared by every packet in the class and pre-incremented, so each packet carries a higher Seq
    /// than the one before it.
    /// </summary>
    static int _seq;

    /// <summary>A state from the host, as a client gets it; times on the music clock.</summary>
    static void Apply(Phase phase, string track, double at, double loop = 0, double suspense = 0, double stinger = 0, double leadIn = 0, StateFlags flags = 0) =>
        MusicPlayer.Apply(SyncClock.ToWire(new StatePacket
        {
            Seq = ++_seq, Phase = phase, Track = Game.Track(track).Key, PlaylistHash = PlaylistStore.Hash, PhaseAt = at,
            LoopAnchor = loop, SuspenseAnchor = suspense, StingerAt = stinger, LeadInAt = leadIn, Flags = flags | StateFlags.Reset,
        }));

    /// <summary>
    /// The limit passed along is the remaining gap to t plus one second.
    /// </summary>
    static void RunTo(double t) => Game.RunUntil(() => SyncClock.Now >= t, t - SyncClock.Now + 1);

    [Fact]
    public void LeadInClosesIntoItsMuffledDoubleThenCombatOpensTheLoopAndCooldownFades()
    {
        Game.Lobby();
        var at = SyncClock.Now + 0.1;
        // The lead-in starts at `at` and the loop is anchored 2 s later. At at+0.5 the lead-in
        // should sit near 0.5 s in at full volume with its muffled double silent. By at+1.5 the
        // two are crossfading, and after the anchor only the muffled loop remains, at 0.55.
        Apply(Phase.Suspense, "alpha", at, loop: at + 2, leadIn: at);
        RunTo(at + 0.5);
        Assert.True(Game.Sound("ai.wav") is { Pos: > 0.3 and < 0.6, Volume: 1f });
        Assert.True(Game.Sound("ai.wav (muffled)") is { Volume: 0f });
        RunTo(at + 1.5);
        Assert.True(Game.Sound("ai.wav") is { Volume: > 0.2f and < 0.8f });
        Assert.True(Game.Sound("ai.wav (muffled)") is { Volume: > 0.2f and < 0.8f });
        RunTo(at + 2.3);
        Assert.True(Game.Sound("a.wav (muffled)") is { Volume: 0.55f });
        Assert.Null(Game.Sound("a.wav"));

        // Keeping the loop anchor at at+2 keeps the loop on the same timeline. Combat should bring
        // the plain loop to full volume within 0.7 s and drop the muffled copy.
        Apply(Phase.Combat, "alpha", SyncClock.Now + 0.1, loop: at + 2);
        Game.Run(0.7);
        Assert.True(Game.Sound("a.wav") is { Volume: 1f });
        Assert.Null(Game.Sound("a.wav (muffled)"));
        // Cooldown starting now should fade the loop to 0 within 0.4 s.
        Apply(Phase.Cooldown, "alpha", SyncClock.Now, loop: at + 2);
        Game.Run(0.4);
        Assert.True(Game.Sound("a.wav") is { Volume: 0f });
    }

    [Fact]
    public void HotLeadInStaysOpenAndItsDropLandsOnTheFullLoop()
    {
        Game.Lobby();
        var at = SyncClock.Now + 0.1;
        // With the Hot flag the lead-in is expected to stay unmuffled at full volume right up to
        // the anchor, and the plain loop takes over just after it.
        Apply(Phase.Suspense, "alpha", at, loop: at + 2, leadIn: at, flags: StateFlags.Hot);
        RunTo(at + 1.8);
        Assert.True(Game.Sound("ai.wav") is { Volume: 1f });
        Assert.Null(Game.Sound("ai.wav (muffled)"));
        RunTo(at + 2.2);
        Assert.True(Game.Sound("a.wav") is { Volume: 1f });
    }

    [Fact]
    public void BedGivesWayToTheLoopAStingerLeadsIntoItAndIdleFadesOut()
    {
        Game.Lobby();
        var at = SyncClock.Now + 0.1;
        // A suspense anchor with no loop anchor plays the bed, which carries the track's 0.5
        // volume.
        Apply(Phase.Suspense, "bravo", at, suspense: at);
        RunTo(at + 0.5);
        Assert.True(Game.Sound("bs.wav") is { Volume: 0.5f });
        // At at+1.1 the loop has run 0.5 s from its anchor at at+0.6, which is why its position
        // must be under 0.6. The bed must already be gone.
        Apply(Phase.Combat, "bravo", at + 0.6, loop: at + 0.6, suspense: at);
        RunTo(at + 1.1);
        Assert.True(Game.Sound("b.wav") is { Pos: < 0.6, Volume: 0.5f });
        Assert.Null(Game.Sound("bs.wav"));

        at = SyncClock.Now + 0.1;
        // The stinger starts at `at` and the loop 0.5 s later, so the stinger plays alone at +0.3
        // and the loop has joined by +0.8.
        Apply(Phase.Combat, "charlie", at, loop: at + 0.5, stinger: at);
        RunTo(at + 0.3);
        Assert.NotNull(Game.Sound("cs.wav"));
        Assert.Null(Game.Sound("c.wav"));
        RunTo(at + 0.8);
        Assert.NotNull(Game.Sound("c.wav"));

        // This Idle packet skips ToWire and carries no times. Active must turn false at once,
        // while sources whose names contain '#' may take some run time before they disappear.
        MusicPlayer.Apply(new StatePacket { Seq = ++_seq, Phase = Phase.Idle, PlaylistHash = PlaylistStore.Hash });
        Assert.False(MusicPlayer.Active);
        Assert.True(Game.RunUntil(() => !Engine.Sources.Any(s => s.name.Contains('#'))));
    }

    [Fact]
    public void PauseHoldsTheClockStopsTheSourcesAndResumesWhereTheClockSays()
    {
        Game.Combat("bravo");
        var before = Game.Sound("b.wav")!.Value.Pos;
        // A time scale of 0 must set Paused and remove the source.
        Time.timeScale = 0f;
        Game.Run(0.5);
        Assert.True(SyncClock.Paused);
        Assert.Null(Game.Sound("b.wav"));
        Time.timeScale = 1f;
        Assert.True(Game.RunUntil(() => Game.Sound("b.wav") != null));
        // Adding 3 before taking the remainder keeps the difference non-negative if the position
        // wrapped past 3. The 0.35 bound allows for the restart delay.
        Assert.InRange((Game.Sound("b.wav")!.Value.Pos - before + 3) % 3, 0.0, 0.35);
        Assert.Contains("Paused: music stopped", Game.Log);
    }

    [Fact]
    public void GameMusicIsMutedWhileOursPlaysAndTheSlidersValueIsRestored()
    {
        Game.Combat("bravo");
        // While our music plays, the game's music volume is held at 0. A new slider value is
        // stored and only applied once we stop.
        Assert.Equal(0f, CellSettingsApply.MusicVolume);
        CellSettingsApply.ApplyMusicVolume(0.6f);
        Assert.Equal(0f, CellSettingsApply.MusicVolume);
        Game.Lobby();
        Assert.Equal(0.6f, CellSettingsApply.MusicVolume);
        // Restores the slider for the tests that follow.
        CellSettingsApply.ApplyMusicVolume(1f);
    }

    [Fact]
    public void VolumeIsMasterTimesTrackTimesTheGameSlidersInDecibels()
    {
        Game.Combat("bravo");
        // Master volume 1 times track volume 0.5 gives 0.5.
        Assert.Equal(0.5f, Game.Sound("b.wav")!.Value.Volume);
        PluginConfig.MasterVolume.Value = 0.8f;
        CellSettingsApply.ApplyMasterVolume(0.5f);
        Game.Run(0.05);
        // Half a slider over 20 dB is -10 dB.
        Assert.Equal(0.5 * 0.8 * 0.3162, Game.Sound("b.wav")!.Value.Volume, 3);
        // With a range of 0 dB the slider scales linearly, so 0.5 × 0.8 × 0.25 = 0.1.
        PluginConfig.GameSliderRangeDb.Value = 0f;
        CellSettingsApply.ApplyMasterVolume(0.25f);
        Game.Run(0.05);
        Assert.Equal(0.5 * 0.8 * 0.25, Game.Sound("b.wav")!.Value.Volume, 3);
        PluginConfig.GameSliderRangeDb.Value = 20f;
        // With sliders ignored, only master × track applies: 0.5 × 0.8 = 0.4.
        PluginConfig.FollowGameSliders.Value = false;
        CellSettingsApply.ApplyMasterVolume(0.5f);
        Game.Run(0.05);
        PluginConfig.FollowGameSliders.Value = true;
        Assert.Equal(0.4f, Game.Sound("b.wav")!.Value.Volume, 3);
    }

    [Fact]
    public void FocusLossMutesWithoutPausing()
    {
        Game.Combat("bravo");
        // Losing focus should silence the source within 0.1 s while its position keeps advancing.
        Engine.Focus(false);
        Game.Run(0.1);
        var muted = Game.Sound("b.wav")!.Value;
        Assert.Equal(0f, muted.Volume);
        Game.Run(0.2);
        Assert.True(Game.Sound("b.wav")!.Value.Pos > muted.Pos);
        Engine.Focus(true);
        Game.Run(0.05);
        Assert.Equal(0.5f, Game.Sound("b.wav")!.Value.Volume);
    }

    [Fact]
    public void BootSoundReplacesTheGamesOnItsEventAndOtherSoundsAreLogged()
    {
        Game.Lobby();
        // The posts only make sense once the boot clip is cached.
        Assert.True(Game.RunUntil(() => ClipCache.Get(PlaylistStore.Boot) != null));
        CellSound.Played.Clear();
        CellSound.Post(AK.EVENTS.PLAY_06_MAIN_MENU_LAUNCH);
        CellSound.Post(AK.EVENTS.PLAY_MENU_CLICK);
        // The launch event is swallowed and replaced by boot.wav at 0.5, while the click passes
        // through to the game.
        Assert.Equal(new[] { AK.EVENTS.PLAY_MENU_CLICK }, CellSound.Played);
        Assert.Equal(0.5f, Game.Sound("boot.wav")?.Volume);
        Game.Run(0.05);
        Assert.Equal(0f, CellSettingsApply.MusicVolume);
        Assert.Contains("Sound PLAY_06_MAIN_MENU_LAUNCH", Game.Log);
        Assert.Contains("Sound PLAY_MENU_CLICK", Game.Log);
        Assert.Contains("Boot sound boot.wav on PLAY_06_MAIN_MENU_LAUNCH", Game.Log);

        // With replacement off, the launch event reaches the game. The setting is restored
        // straight after the post.
        PluginConfig.BootSoundReplaces.Value = false;
        CellSound.Post(AK.EVENTS.PLAY_06_MAIN_MENU_LAUNCH);
        PluginConfig.BootSoundReplaces.Value = true;
        Assert.Contains(AK.EVENTS.PLAY_06_MAIN_MENU_LAUNCH, CellSound.Played);
    }
}
