/*
 * Tests for the debug aids: an on-screen status line drawn through GUI and toggled by keys, and
 * the verbose log of game events, where repeated footsteps are throttled but hurts are not. Both
 * tests start from Game.Lobby, so they run with the shared test settings and the log built up by
 * earlier tests.
 */
using GameEvent;
using UnityEngine;

namespace GTFOCustomMusic.Tests;

public class DebugTests
{
    [Fact]
    public void OverlayShowsTheStateAndItsKeyTogglesIt()
    {
        Game.Lobby();
        PluginConfig.ShowOverlay.Value = true;
        Game.Run(0.05);
        var text = Assert.Single(GUI.Drawn);
        // Outside a level with nothing awake, the line shows the Idle phase, no track and the
        // Combat pool.
        Assert.StartsWith("GTFOCustomMusic [host] Idle track=-", text);
        Assert.Contains("awake=0 alarm=False", text);
        Assert.Contains("pool=Combat", text);
        Assert.Contains("clips: ", text);
        Input.Press(PluginConfig.OverlayKey.Value);
        Game.Run(0.05);
        Assert.Empty(GUI.Drawn);
        Input.Press(KeyCode.F9);
        Game.Run(0.05);
        Assert.Single(GUI.Drawn);
    }

    [Fact]
    public void VerboseLogsEveryGameEventAndSpammyOnesAtMostEveryFiveSeconds()
    {
        Game.Lobby();
        // The log keeps growing across the whole run, so each check measures the difference from
        // the counts taken just before these posts.
        int Count(string line) => Game.Log.Split('\n').Count(l => l.Contains(line));
        var (steps, hurts) = (Count("GameEvent Movement_Footstep"), Count("GameEvent PlayerHurtGirth"));
        Game.Post(eGameEvent.Movement_Footstep);
        Game.Post(eGameEvent.Movement_Footstep);
        Game.Post(eGameEvent.PlayerHurtGirth);
        Game.Post(eGameEvent.PlayerHurtGirth);
        // Two footsteps posted back to back give one line, while each hurt gives its own line.
        Assert.Equal(1, Count("GameEvent Movement_Footstep") - steps);
        Assert.Equal(2, Count("GameEvent PlayerHurtGirth") - hurts);
        PluginConfig.VerboseSignals.Value = false;
        // With VerboseSignals off, this hurt adds no line, so the count stays at two after it is
        // turned back on.
        Game.Post(eGameEvent.PlayerHurtGirth);
        PluginConfig.VerboseSignals.Value = true;
        Assert.Equal(2, Count("GameEvent PlayerHurtGirth") - hurts);
    }
}
