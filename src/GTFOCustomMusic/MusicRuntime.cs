/*
 * Drives the mod from Unity's frame loop. Awake starts the playlist load on a worker task, and
 * each Update then polls network, game and pause state and ticks the audio, clock and detection
 * subsystems in a fixed order. Until a load completes, Update only logs music-state changes and
 * returns. Detection and the director tick only on the host inside a level. The player ticks on
 * everyone unless the shared sync clock is paused, and OnGUI draws a debug overlay from the same
 * static state.
 */
using System.Threading.Tasks;
using UnityEngine;
using GTFOCustomMusic.Audio;
using GTFOCustomMusic.Director;
using GTFOCustomMusic.Net;
using GTFOCustomMusic.Playlist;

namespace GTFOCustomMusic
{
    /// <summary>
    /// Main monobehaviour: loads the playlist, tracks the game state, decides when combat starts
    /// (host only) and what plays, pauses everything while the game pauses (timeScale 0 inside
    /// a level), hot-reloads the playlist, and draws the debug overlay.
    /// </summary>
    internal class MusicRuntime : MonoBehaviour
    {
        private Task? _loading;
        /// <summary>
        /// Cleared by each StartLoad, so a reload also stops every tick below the loading gate
        /// until the new load finishes.
        /// </summary>
        private bool _ready;

        private eGameStateName _gameState;
        private MUS_State _musState;

        private ulong _master;

        private bool _overlayFlipped;
        /// <summary>
        /// Static, like _wasPaused, because TrackPause is static; both hold the last values
        /// TrackPause acted on, so it reacts only to changes.
        /// </summary>
        private static int _jumpsSeen;
        private static bool _wasPaused;
        private GUIStyle? _style;

        public MusicRuntime(System.IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>True while a mission is running (GS_InLevel).</summary>
        public static bool InLevel { get; private set; }

        private void Awake()
        {
            MusicPlayer.Init();
            StartLoad();
        }

        private void StartLoad()
        {
            _ready = false;
            // Resolved on the main thread and captured, so the worker loads one fixed folder even
            // if the setting changes mid-load.
            var folder = PluginConfig.ResolvedMusicFolder;
            _loading = Task.Run(() => PlaylistStore.Load(folder));
        }

        private void Update()
        {
            TrackMusicState();

            if (!_ready)
            {
                if (!_loading!.IsCompleted)
                    return;
                // A faulted load is only logged and still sets _ready, so the rest of Update runs
                // after a failed load as well.
                if (_loading.IsFaulted)
                    Plugin.L.LogError($"Playlist load failed: {_loading.Exception?.GetBaseException()}");
                _ready = true;
                BootSound.OnPlaylistLoaded();
            }

            // Tracking runs before SyncClock.Tick and the Paused check below, so this frame's
            // master change, level transition and pause state are already applied when the clock
            // and player tick.
            TrackLobby();
            TrackGameState();
            TrackPause();
            SyncClock.Tick();
            ClipCache.Tick();

            if (!SyncClock.Paused)
            {
                if (InLevel && MusicNet.IsHost)
                {
                    Engagement.Tick();
                    MusicDirector.Tick();
                }

                MusicPlayer.Tick();
            }

            BootSound.Tick();
            GameMusicMute.Tick();

            // GetKeyDown fires once per press; if both keys share one KeyCode, a single press
            // reloads and flips the overlay.
            if (Input.GetKeyDown(PluginConfig.ReloadKey.Value))
                Reload();

            if (Input.GetKeyDown(PluginConfig.OverlayKey.Value))
                _overlayFlipped = !_overlayFlipped;
        }

        private void TrackLobby()
        {
            // 0 both with no master and with a null Master, so leaving a lobby also counts as a
            // change, which resets the clock and copies the host flag again.
            var master = SNetwork.SNet.HasMaster ? SNetwork.SNet.Master?.Lookup ?? 0UL : 0UL;
            if (master == _master)
                return;
            _master = master;

            SyncClock.IsHost = MusicNet.IsHost;
            SyncClock.Reset();
            Plugin.Verbose($"Master changed: {master} (we are {(MusicNet.IsHost ? "host" : "client")})");

            if (!MusicNet.IsHost)
                MusicNet.SendHello();
        }

        private void TrackMusicState()
        {
            if (MusicManager.Current == null)
                return;

            var now = MusicManager.CurrentState();
            if (now == _musState)
                return;
            Plugin.Verbose($"GTFO music state {_musState} -> {now}");
            _musState = now;
        }

        private void TrackGameState()
        {
            var now = GameStateManager.CurrentStateName;
            if (now == _gameState)
                return;
            var before = _gameState;
            _gameState = now;
            Plugin.Verbose($"Game state {before} -> {now}");

            // Parsed as (now is CharSelect or WaitingInLobby) && !IsHost, because the or belongs
            // to the pattern; only clients send a hello on entering either state.
            if (now is eGameStateName.CharSelect or eGameStateName.WaitingInLobby && !MusicNet.IsHost)
                MusicNet.SendHello();

            var inLevel = now == eGameStateName.InLevel;
            if (inLevel == InLevel)
                return;
            InLevel = inLevel;

            if (inLevel)
            {
                if (MusicNet.IsHost)
                    MusicDirector.OnLevelStart();
                else
                    MusicNet.SendHello();
            }
            else
            {
                MusicDirector.OnLevelEnd();
                MusicPlayer.StopAll(now == eGameStateName.EndSession ? 8.0 : 1.5);
            }
        }

        private static void TrackPause()
        {
            // timeScale 0 counts as a pause only inside a level; outside one the clock is never
            // locally paused.
            SyncClock.SetLocalPaused(InLevel && Time.timeScale == 0f);

            if (SyncClock.Jumps != _jumpsSeen)
            {
                _jumpsSeen = SyncClock.Jumps;
                MusicPlayer.Halt();
            }

            if (SyncClock.Paused == _wasPaused)
                return;
            _wasPaused = SyncClock.Paused;
            Plugin.Verbose(_wasPaused
                ? "Paused: music stopped"
                : $"Resumed: music picks up again ({SyncClock.PausedTotal:F2}s paused in total)");
        }

        private void Reload()
        {
            // A reload while music plays is refused with a warning; otherwise the clip cache is
            // emptied before the new load starts.
            if (MusicPlayer.Active)
            {
                Plugin.L.LogWarning("Not reloading while music is playing");
                return;
            }

            Plugin.L.LogMessage("Reloading playlist");
            ClipCache.Clear();
            StartLoad();
        }

        private void OnApplicationFocus(bool focused)
        {
            // Factor 1 when focused or when MuteOnFocusLoss is off, 0 only when unfocused with it
            // on; it is set only on focus events.
            MusicPlayer.FocusMul = focused || !PluginConfig.MuteOnFocusLoss.Value ? 1f : 0f;
        }

        private void OnDestroy()
        {
            GameMusicMute.Restore();
        }

        /// <summary>
        /// The key inverts the default. A host with ShowOverlay on sees it (true == false is false,
        /// negated true); after a press, true == true hides it. A client without OverlayForClients
        /// starts hidden, and a press shows it.
        /// </summary>
        private bool OverlayVisible =>
            PluginConfig.ShowOverlay.Value && !((MusicNet.IsHost || PluginConfig.OverlayForClients.Value) == _overlayFlipped);

        private void OnGUI()
        {
            if (!_ready || !OverlayVisible)
                return;

            _style ??= new GUIStyle { fontSize = 13, normal = { textColor = Color.white } };
            var now = SyncClock.Now;
            // The host line shows engagement state, with activity and contact as seconds since
            // those clock times; the client line shows clock offset and round trip, converted from
            // seconds to milliseconds.
            var text =
                $"GTFOCustomMusic [{(MusicNet.IsHost ? "host" : "client")}] {MusicPlayer.Phase} track={MusicPlayer.TrackId}{(SyncClock.Paused ? " (paused)" : "")}\n" +
                (MusicNet.IsHost
                    ? $"awake={Engagement.AwakeCount} alarm={Engagement.AlarmActive} wave={Engagement.WaveAlive} hot={Engagement.Hot} " +
                      $"activity={now - Engagement.LastActivity:F0}s contact={now - Engagement.LastContact:F0}s pool={MusicDirector.Pool}\n"
                    : $"offset={SyncClock.Offset * 1000:F1}ms rtt={SyncClock.Rtt * 1000:F0}ms\n") +
                $"clips: {ClipCache.Describe()}";
            GUI.Label(new Rect(12f, 140f, 900f, 120f), text, _style);
        }
    }
}
