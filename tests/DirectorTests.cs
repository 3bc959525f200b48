/*
 * Drives the music director through scripted level situations and checks where it goes. Enemies
 * are spawned, woken, killed or despawned, and alarm puzzles, reactors, music states, exit scans
 * and posted game events are set up, with frames running until Phase, Pool or the playing track
 * reach the expected values. The runs cover the phase chain, the rule for committing to combat,
 * stingers and muffled suspense layers, resuming and rotating tracks, meme picks, and how hurts,
 * hits and scouts are classified. Every test starts from Game.Level, which resets the shared
 * settings and chooses the track each episode picks.
 */
using Agents;
using ChainedPuzzles;
using GTFOCustomMusic.Audio;
using GameEvent;
using GTFOCustomMusic.Director;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using LevelGeneration;
using Player;
using SNetwork;

namespace GTFOCustomMusic.Tests;

public class DirectorTests
{
    /// <summary>
    /// Returns false when the timeout passes first; some tests rely on that to show that a phase is
    /// never reached within a short wait.
    /// </summary>
    static bool Reaches(Phase phase, double timeout = 3) => Game.RunUntil(() => MusicDirector.Phase == phase, timeout);

    static ChainedPuzzleInstance Alarm()
    {
        // Only a puzzle flagged to trigger an alarm turns the alarm on when it becomes Active. The
        // puzzle is returned so a test can later move it to Solved.
        var puzzle = new ChainedPuzzleInstance { Data = { TriggerAlarmOnActivate = true } };
        puzzle.OnStateChange(default, new pChainedPuzzleState { status = eChainedPuzzleStatus.Active }, false);
        return puzzle;
    }

    [Fact]
    public void LevelGoesFromIdleThroughSuspenseAndCombatToCooldownAndBack()
    {
        Game.Level("alpha");
        var enemies = Game.Spawn(4);
        // One of four awake is below the RoomWakeThreshold of 3 from the config file, so this only
        // reaches suspense.
        Game.Wake(enemies.Take(1));
        Assert.True(Reaches(Phase.Suspense));
        Assert.Equal("alpha", MusicPlayer.TrackId);
        // These two bring the count to 1 + 2 = 3, which reaches the threshold.
        Game.Wake(enemies.Skip(1).Take(2));
        Assert.True(Reaches(Phase.Combat));
        // With every enemy dead, the director goes down through cooldown to idle, and the player
        // stops by the end.
        enemies.ForEach(e => e.OnDead());
        Assert.True(Reaches(Phase.Cooldown));
        Assert.True(Reaches(Phase.Idle));
        Assert.False(MusicPlayer.Active);
    }

    [Fact]
    public void ContactCommitsOnlyWithEnoughAwakeUnlessAnAlarmIsOn()
    {
        Game.Level();
        var enemies = Game.Spawn(2);
        Game.Wake(enemies.Take(1));
        Assert.True(Reaches(Phase.Suspense));
        // Contact alone is not enough here: one awake is below the threshold of 3, so the 0.4 s
        // wait runs out without combat.
        Game.Post(eGameEvent.PlayerHurtGirth);
        Assert.False(Reaches(Phase.Combat, 0.4));

        Alarm();
        // With an alarm on, the same contact commits.
        Assert.True(Game.RunUntil(() => Engagement.Hot));
        Game.Post(eGameEvent.PlayerHurtGirth);
        Assert.True(Reaches(Phase.Combat));
    }

    [Fact]
    public void StingerPlaysOnAScoutScreamAndTheMuffledLoopOpensUpOtherwise()
    {
        Game.Level("charlie");
        Alarm();
        // charlie marks its suspense layer as muffled, so suspense plays the muffled copy of
        // c.wav.
        Assert.True(Game.RunUntil(() => Game.Sound("c.wav (muffled)") != null));
        Game.Post(eGameEvent.PlayerHurtGirth);
        Assert.True(Reaches(Phase.Combat));
        // When combat comes from a hurt, the layer opens up to the plain clip at full volume, and
        // no stinger plays, because Settings limits stingers to scout screams.
        Assert.True(Game.RunUntil(() => Game.Sound("c.wav") is { Volume: 1f }));
        Assert.Null(Game.Sound("cs.wav"));

        Game.Level("charlie");
        Alarm();
        Assert.True(Reaches(Phase.Suspense));
        // A scout scream during suspense brings combat, and with it the cs.wav stinger.
        Game.Post(eGameEvent.ScoutEnragedWanderScream);
        Assert.True(Reaches(Phase.Combat));
        Assert.True(Game.RunUntil(() => Game.Sound("cs.wav") != null));
    }

    [Fact]
    public void NewEpisodeWithinTheWindowResumesTheLastTrack()
    {
        Game.Level("bravo");
        // This is set after Game.Level because Settings resets the window to zero.
        PluginConfig.SameTrackWindow.Value = 10f;
        var enemies = Game.Spawn(2);
        Game.Wake(enemies.Take(1));
        Assert.True(Reaches(Phase.Suspense));
        enemies[0].OnDead();
        Assert.True(Reaches(Phase.Idle));
        // The override now asks for alpha, but the second episode starts within the 10 s window,
        // so bravo resumes.
        MusicDirector.PickOverride = pool => Game.Track("alpha");
        Game.Wake(enemies.Skip(1));
        Assert.True(Reaches(Phase.Suspense));
        Assert.Equal("bravo", MusicPlayer.TrackId);
        Assert.Contains("Episode resumes: pool=Combat track=bravo", Game.Log);
    }

    [Fact]
    public void LongFightRotatesToAnotherTrackAtTheLoopSeam()
    {
        Game.Combat("bravo");
        // RotateAfter is not reset by Settings, so the finally block puts it back to 600 to keep
        // later tests from rotating.
        PluginConfig.RotateAfter.Value = 1f;
        MusicDirector.PickOverride = pool => Game.Track("alpha");
        try
        {
            // The switch waits for a seam of bravo's 3 s loop after the 1 s mark, so 4 s is enough
            // time.
            Assert.True(Game.RunUntil(() => MusicPlayer.TrackId == "alpha", 4));
            Assert.Contains("Loop seam switch bravo -> alpha", Game.Log);
            // The crossfade at the seam: the old loop fades out while the new one fades in.
            Assert.True(Game.RunUntil(() => Game.Sound("a.wav") != null, 2));
            Game.Run(0.1);
            // 0.1 s into the 0.4 s crossfade: bravo, whose track volume is 0.5, has dropped below
            // 0.5, and alpha has not yet reached 1.
            Assert.True(Game.Sound("b.wav") is { Volume: > 0f and < 0.5f });
            Assert.True(Game.Sound("a.wav") is { Volume: > 0f and < 1f });
        }
        finally { PluginConfig.RotateAfter.Value = 600f; }
    }

    [Fact]
    public void AlarmAndExtractionScanPickTheirPools()
    {
        Game.Level("bravo");
        var puzzle = Alarm();
        Assert.True(Reaches(Phase.Suspense));
        // bravo lists Alarm among its pools, so it can play for the alarm episode.
        Assert.Equal(Pool.Alarm, MusicDirector.Pool);
        // The episode's pool moves up and bravo isn't in it: suspense restarts with a track from it.
        puzzle.OnStateChange(puzzle.m_state, new pChainedPuzzleState { status = eChainedPuzzleStatus.Solved }, false);
        // Once the puzzle is solved the alarm is off, and the exit scan moves the pool to
        // Extraction. bravo does not list Extraction, so the override yields null there, and
        // charlie, which does list it, plays.
        WardenObjectiveManager.OnLocalPlayerStartExpeditionExitScan();
        Assert.True(Game.RunUntil(() => MusicDirector.Pool == Pool.Extraction));
        Assert.Equal("charlie", MusicPlayer.TrackId);

        // A pool with no tracks: the episode keeps its track on into combat.
        var extraction = PlaylistStore.PoolTracks(Pool.Extraction);
        var charlie = Game.Track("charlie");
        // PoolTracks gives the store's own list, so the removal changes the live pool, and the
        // finally block must add charlie back.
        extraction.Remove(charlie);
        try
        {
            Game.Level("bravo");
            Alarm();
            Assert.True(Reaches(Phase.Suspense));
            WardenObjectiveManager.OnLocalPlayerStartExpeditionExitScan();
            Game.Run(0.1);
            Game.Post(eGameEvent.PlayerHurtGirth);
            Assert.True(Reaches(Phase.Combat));
            Assert.Equal("bravo", MusicPlayer.TrackId);
        }
        finally { extraction.Add(charlie); }
    }

    [Fact]
    public void MemeChanceOneQueuesAMemeButNeverTwoInARow()
    {
        Game.Level();
        // The chance is raised after Game.Level, because Settings resets it to zero.
        PluginConfig.MemeChanceCombat.Value = 1f;
        // Three one-enemy episodes in a row, each ended by the enemy's death, recording the track
        // each one chose.
        var tracks = Game.Spawn(3).Select(e =>
        {
            Game.Wake(new[] { e });
            Assert.True(Reaches(Phase.Suspense));
            var track = MusicPlayer.TrackId;
            e.OnDead();
            Assert.True(Reaches(Phase.Idle));
            return track;
        }).ToList();
        // The first pick was queued before the chance went up.
        Assert.Matches("^(alpha|bravo),joke,(alpha|bravo)$", string.Join(",", tracks));
    }

    [Fact]
    public void EnemiesAndAlarmPuzzlesDriveTheAwakeCountAndAlarm()
    {
        Game.Level();
        var enemies = Game.Spawn(3);
        Game.Wake(enemies.Take(2));
        Assert.Equal(2, Engagement.AwakeCount);
        enemies[0].OnDead();
        // Death and despawn both take an enemy off the awake count: 2 becomes 0.
        enemies[1].OnDeSpawn();
        Assert.Equal(0, Engagement.AwakeCount);

        var puzzle = Alarm();
        Assert.True(Engagement.AlarmActive);
        puzzle.OnStateChange(puzzle.m_state, new pChainedPuzzleState { status = eChainedPuzzleStatus.Solved }, false);
        Assert.False(Engagement.AlarmActive);
        // A puzzle without TriggerAlarmOnActivate does not start an alarm when it becomes Active.
        new ChainedPuzzleInstance().OnStateChange(default, new pChainedPuzzleState { status = eChainedPuzzleStatus.Active }, false);
        Assert.False(Engagement.AlarmActive);
        Alarm();
        Alarm();
        // Two alarms are active, and a single StopAlarms clears both.
        WardenObjectiveManager.StopAlarms();
        Assert.False(Engagement.AlarmActive);
    }

    [Fact]
    public void ReactorSurvivalMusicObjectiveAndExitScanArePickedUp()
    {
        Game.Level();
        var reactor = new LG_WardenObjective_Reactor();
        reactor.OnBuildDone();
        reactor.m_currentState.status = eReactorStatus.Startup_intense;
        // The reactor state is set directly rather than through an event, so the test waits until
        // the change is noticed.
        Assert.True(Game.RunUntil(() => Engagement.AlarmActive));
        reactor.m_currentState.status = eReactorStatus.Startup_waitForVerify;
        Assert.True(Game.RunUntil(() => !Engagement.AlarmActive));

        MusicManager.ChangeState(MUS_State.survival);
        Assert.True(Game.RunUntil(() => Engagement.AlarmActive));
        MusicManager.ChangeState(MUS_State.none);
        WardenObjectiveManager.CurrentState.main_status = eWardenObjectiveStatus.WardenObjectiveItemSolved;
        Assert.True(Game.RunUntil(() => Engagement.ObjectiveComplete && !Engagement.AlarmActive));
        // WardenObjectiveManager.CurrentState is shared static state, so the status is put back
        // for later tests.
        WardenObjectiveManager.CurrentState.main_status = eWardenObjectiveStatus.Started;
        WardenObjectiveManager.OnLocalPlayerStartExpeditionExitScan();
        Assert.True(Engagement.ExitScanStarted);
    }

    [Fact]
    public void HurtsHitsAndScoutsSignalAsTheirKind()
    {
        Game.Level();
        var sleeper = Game.Spawn(1)[0];
        sleeper.Damage.BulletDamage(1f, Game.Local);
        Assert.Contains($"Signal GunHitSleeper enemy={sleeper.GlobalID}", Game.Log);
        // A hit on a sleeping enemy is signalled but is not counted as contact, so LastContact
        // stays at negative infinity.
        Assert.True(double.IsNegativeInfinity(Engagement.LastContact));
        sleeper.Damage.MeleeDamage(1f, Game.Local);
        Assert.Contains("Signal StealthHit", Game.Log);

        Game.Local.Damage.FallDamage(1f);
        // A hurt that follows fall damage is logged as a fall and also leaves LastContact unset.
        Game.Post(eGameEvent.PlayerHurtGirth);
        Assert.Contains("Fall damage", Game.Log);
        Assert.True(double.IsNegativeInfinity(Engagement.LastContact));
        // Another human reports their own hurt; the host reports a bot's.
        Game.Post(eGameEvent.PlayerHurtGirth, new PlayerAgent(new SNet_Player { Lookup = 7 }, false));
        Assert.True(double.IsNegativeInfinity(Engagement.LastContact));
        // A bot's hurt counts here, so it sets LastContact.
        Game.Post(eGameEvent.PlayerHurtGirth, new PlayerAgent(new SNet_Player { Lookup = 8, IsBot = true }, false));
        Assert.False(double.IsNegativeInfinity(Engagement.LastContact));

        Game.Wake(new[] { sleeper });
        sleeper.Damage.MeleeDamage(1f, Game.Local);
        Assert.Contains("Signal MeleeAwake", Game.Log);
        Mastermind.TriggerSurvivalWave();
        Assert.Contains("Signal WaveSpawned", Game.Log);
        Game.Post(eGameEvent.NoiseDetectedByScout);
        Assert.True(Engagement.ScoutNearby);
        Game.Post(eGameEvent.DeepDiveScoutDed);
        Assert.False(Engagement.ScoutNearby);
    }
}
