using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GTFOCustomMusic.Audio;

namespace GTFOCustomMusic.Playlist
{
    /// <summary>
    /// One playlist entry as written in playlist.json. Loop is the minimum; everything else is
    /// optional and falls back to a default.
    /// </summary>
    public sealed class TrackDef
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// There is no usable default, so every entry is expected to supply Id and Loop.
        /// </summary>
        public string Id { get; set; } = null!;
        public string Loop { get; set; } = null!;
        public string? LeadIn { get; set; }
        public string? Stinger { get; set; }
        public string? SuspenseLayer { get; set; }

        public bool MuffleSuspenseLayer { get; set; }

        /// <summary>
        /// Level multiplier for the muffled layer. null = the mod's default (SuspenseGain).
        /// </summary>
        public float? SuspenseGain { get; set; }

        /// <summary>
        /// LeadIn only on Alarm: contact and static alarms play Loop straight away instead.
        /// </summary>
        public bool LeadInAlarmOnly { get; set; }
        public string? Suspense { get; set; }
        public bool Meme { get; set; }

        /// <summary>
        /// Seconds cut off the end of the loop seam.
        /// </summary>
        public float LoopTail { get; set; }

        /// <summary>
        /// A Pools array in the JSON replaces this default list instead of adding to it.
        /// </summary>
        public List<Pool> Pools { get; set; } = new() { Pool.Combat };
        public float Volume { get; set; } = 1f;

        public int BeatsPerBar { get; set; } = 4;

        /// <summary>Tempo of the main loop. Needed to hit a bar boundary precisely; enables the LeadIn close in bars.</summary>
        public float Bpm { get; set; }

        /// <summary>Tempo of the suspense layer.</summary>
        public float SuspenseBpm { get; set; }

        /// <summary>Seconds from the start of the file to the first beat.</summary>
        public float FirstBeat { get; set; }

        /// <summary>
        /// Keys this mod doesn't know are carried through untouched.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Unknown { get; set; }

        // --- Filled in at load ---

        [JsonIgnore] public uint Key { get; set; }
        /// <summary>
        /// This stays null until load fills it in, even though it is declared non-nullable.
        /// </summary>
        [JsonIgnore] public AudioFile LoopFile { get; set; } = null!;
        [JsonIgnore] public AudioFile? LeadInFile { get; set; }
        [JsonIgnore] public AudioFile? StingerFile { get; set; }
        [JsonIgnore] public AudioFile? SuspenseFile { get; set; }
        [JsonIgnore] public AudioFile? LayerFile { get; set; }
        [JsonIgnore] public AudioFile? LeadInLayerFile { get; set; }

        /// <summary>
        /// Stays valid only after load has set LoopFile. Example: a 30.5 s file with LoopTail 0.5
        /// repeats every 30.0 s.
        /// </summary>
        [JsonIgnore] public double LoopPeriod => LoopFile.Seconds - LoopTail;
        /// <summary>
        /// A missing file counts as 0 s here rather than failing.
        /// </summary>
        [JsonIgnore] public double LeadInSeconds => LeadInFile?.Seconds ?? 0;
        [JsonIgnore] public double StingerSeconds => StingerFile?.Seconds ?? 0;
        [JsonIgnore] public double SuspensePeriod => SuspenseFile?.Seconds ?? 0;
        /// <summary>
        /// Example: 4 beats at 120 bpm gives 2.0 s per bar. Bpm defaults to 0, which yields 0 here
        /// and makes the LeadIn close use seconds instead of bars.
        /// </summary>
        [JsonIgnore] public double BarSeconds => Bpm > 0 ? BeatsPerBar * 60.0 / Bpm : 0;
        /// <summary>
        /// Same bar length as above but at SuspenseBpm, and still using the main loop's
        /// BeatsPerBar.
        /// </summary>
        [JsonIgnore] public double SuspenseBarSeconds => SuspenseBpm > 0 ? BeatsPerBar * 60.0 / SuspenseBpm : 0;

        /// <summary>End of the LeadIn over which its muffled double swaps in: LeadInCloseBars bars when the tempo is known, else LeadInCloseSeconds, at most half the LeadIn. 0 = the close doesn't apply.</summary>
        [JsonIgnore] public double LeadInCloseSeconds => LeadInLayerFile == null
            ? 0
            : System.Math.Min(LeadInSeconds / 2, BarSeconds > 0 ? PluginConfig.LeadInCloseBars.Value * BarSeconds : PluginConfig.LeadInCloseSeconds.Value);

        /// <summary>
        /// Every file this track owns, for precaching.
        /// </summary>
        public IEnumerable<AudioFile> Files()
        {
            // LoopFile is checked as well, because Files() may run before load has set it.
            if (LoopFile is not null) yield return LoopFile;
            if (LeadInFile is not null) yield return LeadInFile;
            if (StingerFile is not null) yield return StingerFile;
            if (SuspenseFile is not null) yield return SuspenseFile;
            if (LayerFile is not null) yield return LayerFile;
            if (LeadInLayerFile is not null) yield return LeadInLayerFile;
        }
    }

    public sealed class PlaylistFile
    {
        public List<TrackDef> Tracks { get; set; } = new();

        /// <summary>Sound played on BootSoundEvent. Null: no boot sound.</summary>
        public string? BootSound { get; set; }
        public float BootVolume { get; set; } = 1f;
    }
}
