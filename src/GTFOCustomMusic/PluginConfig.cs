/*
 * Holds every user setting as a static BepInEx config entry and binds them all in one call. The
 * fields stay null until Bind runs, so any read of Value before that throws; Plugin.Load calls
 * Bind before the runtime component exists. MusicRuntime reads Value at the moment it needs it,
 * and ResolvedMusicFolder turns the folder entry into a usable path.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GTFOCustomMusic
{
    internal static class PluginConfig
    {
        /// <summary>
        /// The null! initializers only silence nullable warnings; each field gets its real value in
        /// Bind.
        /// </summary>
        public static ConfigEntry<float> MasterVolume = null!;
        public static ConfigEntry<bool> FollowGameSliders = null!;
        public static ConfigEntry<float> GameSliderRangeDb = null!;
        public static ConfigEntry<string> MusicFolder = null!;
        public static ConfigEntry<GameMusicMode> GameMusic = null!;
        public static ConfigEntry<bool> MuteOnFocusLoss = null!;
        public static ConfigEntry<KeyCode> ReloadKey = null!;
        public static ConfigEntry<string> BootSoundEvent = null!;
        public static ConfigEntry<bool> BootSoundReplaces = null!;

        public static ConfigEntry<int> RoomWakeThreshold = null!;
        public static ConfigEntry<int> ContactMinAwake = null!;
        public static ConfigEntry<float> ContactWindow = null!;
        public static ConfigEntry<float> SuspenseHold = null!;
        public static ConfigEntry<float> ScoutHold = null!;
        public static ConfigEntry<float> CombatQuietTime = null!;
        public static ConfigEntry<float> CombatMaxQuietWithAwake = null!;
        public static ConfigEntry<float> SameTrackWindow = null!;
        public static ConfigEntry<ExtractionTrigger> Extraction = null!;

        public static ConfigEntry<float> SuspenseFadeIn = null!;
        public static ConfigEntry<float> SuspenseFadeOut = null!;
        public static ConfigEntry<float> CooldownFade = null!;
        public static ConfigEntry<float> TrackCrossfade = null!;
        public static ConfigEntry<float> SuspenseCutoffHz = null!;
        public static ConfigEntry<float> SuspenseGain = null!;
        public static ConfigEntry<float> CommitSweep = null!;
        /// <summary>
        /// Bars are a float, so a fractional count such as 1.5 binds as written.
        /// </summary>
        public static ConfigEntry<float> LeadInCloseBars = null!;
        public static ConfigEntry<float> LeadInCloseSeconds = null!;
        public static ConfigEntry<float> RotateAfter = null!;
        public static ConfigEntry<float> ScheduleLead = null!;
        public static ConfigEntry<StingerUse> Stingers = null!;
        public static ConfigEntry<float> MemeChanceCombat = null!;
        public static ConfigEntry<float> MemeChanceAlarm = null!;
        public static ConfigEntry<float> MemeChanceExtraction = null!;

        public static ConfigEntry<bool> VerboseSignals = null!;
        public static ConfigEntry<bool> ShowOverlay = null!;
        public static ConfigEntry<bool> OverlayForClients = null!;
        public static ConfigEntry<KeyCode> OverlayKey = null!;

        /// <summary>
        /// Evaluated on every read. An empty or whitespace-only value such as "  " falls back to a
        /// GTFOCustomMusic folder under BepInEx's config path, and any other value is used
        /// untrimmed.
        /// </summary>
        public static string ResolvedMusicFolder =>
            string.IsNullOrWhiteSpace(MusicFolder.Value)
                ? System.IO.Path.Combine(Paths.ConfigPath, "GTFOCustomMusic")
                : MusicFolder.Value;

        /// <summary>
        /// Each entry is identified by its section and key strings. A value already in the config
        /// file wins over the default given here, and renaming either string makes existing user
        /// values fall back to the default. No acceptable-value range is passed, so any value of
        /// the entry's type is accepted as written.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            MasterVolume = c.Bind("General", "MasterVolume", 1f,
                "Multiplier applied to every track's own Volume: the fixed balance between our music and GTFO's own. " +
                "Day-to-day level comes from the game's sliders (FollowGameSliders).");
            FollowGameSliders = c.Bind("General", "FollowGameSliders", true,
                "GTFO's Master and Music volume sliders scale this mod's music as well. " +
                "Until the game first applies them (level load, or touching a slider) they count as full.");
            GameSliderRangeDb = c.Bind("General", "GameSliderRangeDb", 20f,
                "How the sliders map to gain: slider 1 = 0 dB, each step down toward 0 lowers it evenly in dB over this range, and 0 is silent " +
                "(e.g. 20: half slider = -10 dB). Master and Music stack, so keep it gentle. 0 = linear multiplier.");
            // The empty default is what triggers the fallback path in ResolvedMusicFolder.
            MusicFolder = c.Bind("General", "MusicFolder", "",
                "Folder with playlist.json and the audio files. Empty = BepInEx/config/GTFOCustomMusic.");
            // Enum entries are written to the file by member name, so renaming a member of
            // GameMusicMode, ExtractionTrigger or StingerUse stops existing files' values from
            // matching.
            GameMusic = c.Bind("General", "GameMusic", GameMusicMode.MuteWhilePlaying,
                "What to do with GTFO's own music while this mod plays.");
            // Read only in MusicRuntime.OnApplicationFocus, so a change made while the window is
            // unfocused applies at the next focus change.
            MuteOnFocusLoss = c.Bind("General", "MuteOnFocusLoss", true,
                "Mute (not pause, so sync is kept) when the game window loses focus.");
            // Polled with GetKeyDown every frame in MusicRuntime.Update; a press while
            // MusicPlayer.Active only logs a warning. The F10 default differs from OverlayKey's
            // F9.
            ReloadKey = c.Bind("General", "ReloadKey", KeyCode.F10,
                "Re-read playlist.json and audio files (only while idle). Everyone in the lobby has to reload.");
            BootSoundEvent = c.Bind("General", "BootSoundEvent", "PLAY_06_MAIN_MENU_LAUNCH",
                "GTFO sound event (an AK.EVENTS name) that plays the playlist's BootSound. With VerboseSignals, every event posted " +
                "outside a level is logged as 'Sound NAME', to find the one you want.");
            BootSoundReplaces = c.Bind("General", "BootSoundReplaces", true,
                "Skip GTFO's own sound for BootSoundEvent when the BootSound plays instead.");

            RoomWakeThreshold = c.Bind("Detection", "RoomWakeThreshold", 4,
                "Combat starts when this many enemies are awake at the same time.");
            ContactMinAwake = c.Bind("Detection", "ContactMinAwake", 3,
                "Outside alarms, contact (you get hit / you hit an awake enemy) starts combat only with at least this many enemies awake. Keeps single woken sleepers in suspense.");
            ContactWindow = c.Bind("Detection", "ContactWindow", 1.5f,
                "Seconds a contact event counts as recent.");
            SuspenseHold = c.Bind("Detection", "SuspenseHold", 10f,
                "Seconds without any engagement signal before suspense fades out.");
            ScoutHold = c.Bind("Detection", "ScoutHold", 45f,
                "Suspense holds this long after a scout's last detect pulse (until it's killed). 0 = scouts are ordinary signals.");
            CombatQuietTime = c.Bind("Detection", "CombatQuietTime", 2f,
                "Seconds after the last awake enemy is dead (and no alarm) before combat fades out.");
            CombatMaxQuietWithAwake = c.Bind("Detection", "CombatMaxQuietWithAwake", 20f,
                "Fade out even with enemies still flagged awake after this long without any hits (lost/stuck enemies).");
            SameTrackWindow = c.Bind("Detection", "SameTrackWindow", 10f,
                "A new episode starting within this many seconds of the last one ending keeps its track, carried on from where it would be by now " +
                "(muffled again while sneaking), at most twice in a row. 0 = always pick fresh.");
            Extraction = c.Bind("Detection", "Extraction", ExtractionTrigger.ExitScan,
                "When the Extraction pool takes over: once the extraction scan starts (ExitScan), from the moment the main objective is done " +
                "(ObjectiveComplete, also for alarm doors on the way out), or never.");

            // Bound with empty descriptions, so the config file carries only these keys with their
            // type and default.
            SuspenseFadeIn = c.Bind("Playback", "SuspenseFadeIn", 2f, "");
            SuspenseFadeOut = c.Bind("Playback", "SuspenseFadeOut", 4f, "");
            CooldownFade = c.Bind("Playback", "CooldownFade", 3f,
                "Fade length when combat ends.");
            TrackCrossfade = c.Bind("Playback", "TrackCrossfade", 3f,
                "Crossfade when one track takes over from another (rotation on a loop seam, pool change).");
            // Entries that apply only after a reload need ReloadKey, and MusicRuntime refuses that
            // reload while MusicPlayer.Active, so they can be applied only while idle. That reload
            // also empties ClipCache before loading.
            SuspenseCutoffHz = c.Bind("Playback", "SuspenseCutoffHz", 700f,
                "Low-pass cutoff of the muffled copy of Loop that serves as the suspense layer for tracks without a Suspense file (rendered at decode time; reload to apply).");
            SuspenseGain = c.Bind("Playback", "SuspenseGain", 0.55f,
                "Relative gain of the muffled suspense layer.");
            CommitSweep = c.Bind("Playback", "CommitSweep", 0.4f,
                "Seconds the muffled layer takes to open up into the full loop when suspense turns into combat.");
            LeadInCloseBars = c.Bind("Playback", "LeadInCloseBars", 2f,
                "Over this many bars at the end of a LeadIn, it crossfades into a muffled copy of itself so the loop's drop lands muffled during suspense. " +
                "Opens back up if combat starts right before the drop. 0 = off (reload to apply).");
            LeadInCloseSeconds = c.Bind("Playback", "LeadInCloseSeconds", 4f,
                "The same close in seconds, for tracks without a Bpm. 0 = off for those (reload to apply).");
            // The default of 600 seconds equals ten minutes.
            RotateAfter = c.Bind("Playback", "RotateAfter", 600f,
                "A long fight crossfades to another track of its pool at the first loop seam after this many seconds. Extraction tracks never rotate. 0 = never.");
            // Seconds, while the client overlay shows rtt in milliseconds: the default 0.2 is 200
            // ms, which the round trip shown there can be compared against.
            ScheduleLead = c.Bind("Playback", "ScheduleLead", 0.2f,
                "Seconds between the host deciding and everyone hearing it. Must cover network latency.");
            Stingers = c.Bind("Playback", "Stingers", StingerUse.ScoutScream,
                "When a track's Stinger plays as suspense turns into combat: only when a scout screams (otherwise the muffled song opens up into itself), on every commit, or never. Loud starts from idle always skip it.");
            // The three chance entries are plain floats with no clamp at bind time, with defaults
            // 0.3, 0.5 and 0.2.
            MemeChanceCombat = c.Bind("Playback", "MemeChanceCombat", 0.3f,
                "Chance a Combat pick is a Meme track (host). Never two Meme tracks in a row (so at most every other pick), never when a scout started the episode. 0 = no Meme tracks.");
            MemeChanceAlarm = c.Bind("Playback", "MemeChanceAlarm", 0.5f,
                "Chance an Alarm pick is a Meme track (host). Never two Meme tracks in a row (so at most every other pick), never when a scout started the episode. 0 = no Meme tracks.");
            MemeChanceExtraction = c.Bind("Playback", "MemeChanceExtraction", 0.2f,
                "Chance an Extraction pick is a Meme track (host). Never two Meme tracks in a row (so at most every other pick), never when a scout started the episode. 0 = no Meme tracks.");

            // Gates Plugin.Verbose, which MusicRuntime uses for master, game-state, music-state
            // and pause logs; the flag is checked at each call.
            VerboseSignals = c.Bind("Debug", "VerboseSignals", false,
                "Log every engagement signal and game event. Use this to tune detection.");
            // ShowOverlay off hides the overlay whatever OverlayKey and OverlayForClients are,
            // because MusicRuntime ANDs it in front of the rest.
            ShowOverlay = c.Bind("Debug", "ShowOverlay", false,
                "On-screen debug overlay (phase, awake count, clock offset...).");
            // For a host this flag has no effect on the default, since IsHost already makes the
            // inner OR true.
            OverlayForClients = c.Bind("Debug", "OverlayForClients", false,
                "Keep the overlay while in someone else's lobby. Off: it shows only until we join as a client (and for the host).");
            // Polled once per frame. It flips an instance field on MusicRuntime that is never
            // written back here, so the toggle is lost when the component is recreated.
            OverlayKey = c.Bind("Debug", "OverlayKey", KeyCode.F9,
                "Toggles the overlay against what ShowOverlay/OverlayForClients would show right now.");
        }
    }
}

namespace GTFOCustomMusic
{
    /// <summary>What happens to GTFO's own music while ours plays.</summary>
    public enum GameMusicMode { MuteWhilePlaying, Keep }

    /// <summary>When the Extraction pool takes over.</summary>
    public enum ExtractionTrigger { ExitScan, ObjectiveComplete, Never }

    /// <summary>When a track's Stinger plays as suspense turns into combat.</summary>
    public enum StingerUse { ScoutScream, Always, Never }
}
