/*
 * Tests network play between this process as host and a second copy of the game started as a child
 * process on loopback, along with clock sync and the handling of host state packets. The second
 * copy gets its own folder holding the same playlist files and is driven by text commands on its
 * standard input, while its standard output is collected for assertions. The other tests act as a
 * client inside this process, by switching SyncClock out of host mode or by setting a master
 * player through reflection, and restore that state in finally blocks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GTFOCustomMusic.Audio;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;
using SNetwork;
using UnityEngine;

namespace GTFOCustomMusic.Tests;

public class LobbyTests
{
    [Fact]
    public void JoiningCopyCatchesUpPlaysInStepAndSendsItsSignals()
    {
        Game.Lobby();
        // Binding to port 0 finds a free port, which is released at once and then used to host.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        SNet.Host(port);

        // The second copy of the game, in its own folder with the same playlist.
        var root = Path.Combine(Game.Root, "client");
        var music = Path.Combine(root, "BepInEx", "config", "GTFOCustomMusic");
        Directory.CreateDirectory(music);
        // The playlist files are copied unchanged, so both copies compute the same playlist hash,
        // which the check for "different playlist" relies on.
        foreach (var f in Directory.GetFiles(Game.Music)) File.Copy(f, Path.Combine(music, Path.GetFileName(f)), true);
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "dev.privifen.GTFOCustomMusic.cfg"), "[Debug]\nVerboseSignals = true\n");
        var start = new ProcessStartInfo("dotnet", $"exec \"{Path.Combine(AppContext.BaseDirectory, "gtfo-standin.dll")}\" \"{root}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var client = Process.Start(start)!;
        var output = new StringBuilder();
        // Output arrives on another thread, so it is appended and read under a lock.
        client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        client.BeginOutputReadLine();
        string Said() { lock (output) return output.ToString(); }
        try
        {
            client.StandardInput.WriteLine($"join {port}");
            Assert.True(Game.RunUntil(() => SNet.LobbyPlayers.Count == 2, 20));
            Game.Combat("bravo");
            client.StandardInput.WriteLine("state InLevel");
            var key = Game.Track("bravo").Key;
            // Track keys are printed as eight hex digits.
            Assert.True(Game.RunUntil(() => Said().Contains($"Combat track={key:X8}"), 10));
            Assert.True(Game.RunUntil(() => Said().Contains("Clip ready: b.wav (3.0s)"), 10));
            Assert.DoesNotContain("different playlist", Game.Log);

            // Same position on both copies: the client's status line lies between the host's own before and after it (3 s loop).
            Game.Run(0.5);
            var before = Game.Sound("b.wav")!.Value.Pos;
            client.StandardInput.WriteLine("status");
            Assert.True(Game.RunUntil(() => Said().Contains("[status] b.wav at "), 5));
            // How far the host moved during the status request, wrapped over the 3 s loop.
            var span = (Game.Sound("b.wav")!.Value.Pos - before + 3) % 3;
            var line = Said().Split('\n').First(l => l.StartsWith("[status] b.wav at "));
            // The fourth word of the status line is the position with an "s" suffix, parsed with
            // invariant culture.
            var pos = double.Parse(line.Split(' ')[3].TrimEnd('s'), System.Globalization.CultureInfo.InvariantCulture);
            // The client's position is shifted into the range from −0.05 to 2.95 past before. For
            // example, with before at 2.9 and pos at 0.1, the shift gives (0.1 − 2.9 + 3.05) % 3 −
            // 0.05 = 0.2.
            Assert.InRange((pos - before + 3.05) % 3 - 0.05, -0.05, span + 0.05);

            client.StandardInput.WriteLine("hurt");
            // The host's log names the sender using the client process's Id.
            Assert.True(Game.RunUntil(() => Game.Log.Contains("Signal PlayerHurt enemy=0 from=Player" + client.Id), 5));
            // A time scale of 0 pauses the host for 0.3 s, and the client must report that gap
            // once time runs again.
            Time.timeScale = 0f;
            Game.Run(0.3);
            Time.timeScale = 1f;
            Assert.True(Game.RunUntil(() => Said().Contains("Host resumed after 0.3"), 5));
        }
        finally
        {
            // Closing standard input ends the child process, which is killed if it is still
            // running after 5 s.
            client.StandardInput.Close();
            if (!client.WaitForExit(5000)) client.Kill();
            Game.Run(0.1);
        }
    }

    [Fact]
    public void ClockOffsetComesFromTheLowestRoundTrip()
    {
        Game.Start();
        SyncClock.IsHost = false;
        try
        {
            var raw = SyncClock.Raw;
            // A pong for a ping sent 0.1 s ago gives a round trip of 0.1, so the offset is 100 +
            // 0.05 − raw.
            SyncClock.OnPong(raw - 0.1, 100);
            Assert.Equal(100.05 - raw, SyncClock.Offset, 0.01);
            raw = SyncClock.Raw;
            // A lower round trip of 0.02 replaces the earlier sample: 200 + 0.01 − raw.
            SyncClock.OnPong(raw - 0.02, 200);
            var best = SyncClock.Offset;
            Assert.Equal(200.01 - raw, best, 0.01);
            SyncClock.OnPong(SyncClock.Raw - 0.05, 300);
            // Round trips of 0.05 and 3 s are both worse than 0.02, so the offset stays unchanged.
            SyncClock.OnPong(SyncClock.Raw - 3, 400);
            Assert.Equal(best, SyncClock.Offset);
        }
        finally
        {
            SyncClock.IsHost = true;
            SyncClock.Reset();
        }
    }

    [Fact]
    public void StopBeforeTheClockSyncsDropsTheStateAClientHolds()
    {
        Game.Lobby();
        var master = typeof(SNet).GetProperty(nameof(SNet.Master))!;
        var before = master.GetValue(null);
        // With another player as master, this copy handles the packet as a client.
        master.SetValue(null, new SNet_Player { Lookup = 1 });
        try
        {
            Game.Run(0.05);
            // The highest Seq and a Reset flag make the packet apply in full.
            MusicPlayer.Apply(new StatePacket { Seq = int.MaxValue, Phase = Phase.Combat, Track = Game.Track("bravo").Key, PlaylistHash = PlaylistStore.Hash, Flags = StateFlags.Reset });
            MusicPlayer.StopAll(0.1);
            // The clock syncs only after StopAll, and the state held before that must not start
            // music.
            SyncClock.OnPong(SyncClock.Raw - 0.01, SyncClock.Raw);
            Game.Run(0.3);
            Assert.False(MusicPlayer.Active);
        }
        finally
        {
            master.SetValue(null, before);
            Game.Run(0.05);
        }
    }

    [Fact]
    public void StateFromAHostWithAnotherPlaylistIsWarnedAbout()
    {
        Game.Lobby();
        // A hash one off from the local one counts as another playlist.
        MusicPlayer.Apply(new StatePacket { Seq = int.MaxValue, Phase = Phase.Idle, PlaylistHash = PlaylistStore.Hash + 1, Flags = StateFlags.Reset });
        Assert.Contains("Playlist mismatch with host", Game.Log);
    }
}
