/*
 * Loads playlist.json and the audio files it names from one folder, then publishes the result as a
 * single snapshot. Read fills a fresh Loaded object. Only after that does Load assign it to the
 * volatile field, so a reader on another thread gets either the old set or the new one, never a
 * half-built one. While reading, the raw bytes of the JSON, each track's audio and the boot sound
 * are folded into one FNV-1a hash that identifies the playlist's content. The public getters
 * always read whichever snapshot is current.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GTFOCustomMusic.Audio;

namespace GTFOCustomMusic.Playlist
{
    /// <summary>The pools a track can serve; ordered, since an episode's pool only ever moves up.</summary>
    public enum Pool { Combat, Alarm, Extraction }

    /// <summary>
    /// The loaded playlist: playlist.json and its audio files from the music folder. Load runs off the main thread,
    /// builds everything first and swaps it in at once.
    /// </summary>
    internal static class PlaylistStore
    {
        /// <summary>
        /// Everything one load produces: enabled tracks in file order, tracks per pool, tracks by
        /// Key, the content hash and the boot sound.
        /// </summary>
        private sealed class Loaded
        {
            public List<TrackDef> Tracks = new();
            public Dictionary<Pool, List<TrackDef>> Pools = new();
            public Dictionary<uint, TrackDef> ByKey = new();
            public uint Hash;
            public AudioFile? Boot;
            public float BootVolume = 1f;
        }

        /// <summary>
        /// Starts as an empty snapshot, so the getters work before any load; its Pools dictionary
        /// is empty until a load replaces it.
        /// </summary>
        private static volatile Loaded _loaded = new();

        // Entries are deserialized from the parsed document (comments and trailing commas already allowed there).
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public static List<TrackDef> Tracks => _loaded.Tracks;
        public static uint Hash => _loaded.Hash;
        public static AudioFile? Boot => _loaded.Boot;
        public static float BootVolume => _loaded.BootVolume;

        /// <summary>
        /// Without a list for the pool (only the initial snapshot lacks them), this gives a new
        /// empty list rather than null; otherwise it returns the stored list itself.
        /// </summary>
        public static List<TrackDef> PoolTracks(Pool pool) => _loaded.Pools.TryGetValue(pool, out var list) ? list : new();

        public static TrackDef? Get(uint key) => _loaded.ByKey.TryGetValue(key, out var t) ? t : null;

        public static void Load(string folder)
        {
            var next = new Loaded();
            // Every pool gets a list before reading, so Read can add to next.Pools[pool] without
            // checking and an empty playlist still has all pools.
            foreach (Pool pool in Enum.GetValues(typeof(Pool))) next.Pools[pool] = new();
            try
            {
                Read(folder, next);
            }
            finally
            {
                // This runs in finally, so the store is replaced even if Read throws, and then
                // holds whatever Read had built by that point.
                _loaded = next;
            }
        }

        private static void Read(string folder, Loaded next)
        {
            var path = Path.Combine(folder, "playlist.json");
            if (!File.Exists(path))
            {
                Plugin.L.LogWarning($"No playlist: {path} not found");
                return;
            }

            var text = File.ReadAllBytes(path);
            // 2166136261 is the FNV offset basis; this hash is folded further with file bytes
            // below, so two machines get equal hashes only when their JSON and audio bytes match.
            var hash = Fnv(2166136261, text);
            PlaylistFile file;
            var entries = new List<JsonNode?>();
            try
            {
                // Tracks are read one by one, so a broken entry costs only itself.
                var root = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
                // The Tracks key is matched case-insensitively, as the serializer does. It is
                // removed from the root so one bad entry can't fail the root's deserialization.
                var key = root.Select(p => p.Key).FirstOrDefault(k => k.Equals(nameof(PlaylistFile.Tracks), StringComparison.OrdinalIgnoreCase));
                if (key != null && root[key] is JsonArray array)
                {
                    entries.AddRange(array);
                    root.Remove(key);
                }
                // A failure here, or in parsing, returns before any track is added, leaving every
                // pool empty.
                file = root.Deserialize<PlaylistFile>(Json)!;
            }
            catch (Exception ex)
            {
                Plugin.L.LogError($"{path} is not a valid playlist: {ex.Message}");
                return;
            }

            for (var i = 0; i < entries.Count; i++)
            {
                TrackDef t;
                try
                {
                    // A null entry throws into the catch below and is logged; disabled entries are
                    // skipped silently before any check; for a duplicate Id, compared
                    // case-sensitively, the earlier accepted entry wins.
                    t = entries[i].Deserialize<TrackDef>(Json) ?? throw new InvalidDataException("empty entry");
                    if (!t.Enabled) continue;
                    if (string.IsNullOrWhiteSpace(t.Id)) throw new InvalidDataException("no Id");
                    if (string.IsNullOrWhiteSpace(t.Loop)) throw new InvalidDataException("no Loop");
                    if (next.Tracks.Any(o => o.Id == t.Id)) throw new InvalidDataException("duplicate Id");
                    LoadFiles(folder, t);
                }
                catch (Exception ex)
                {
                    // i + 1 is the entry's 1-based position in the array, counting disabled and
                    // rejected entries.
                    Plugin.L.LogError($"Playlist track {i + 1} ({TrackName(entries[i])}) left out: {ex.Message}");
                    continue;
                }

                t.Key = Fnv(2166136261, Encoding.UTF8.GetBytes(t.Id));
                if (t.Key == 0) t.Key = 1;  // 0 means "no track" on the wire
                // A file with a Source is hashed through that source, and Distinct folds each
                // underlying file in only once.
                foreach (var f in t.Files().Select(f => f.Source ?? f).Distinct()) hash = Fnv(hash, f.Bytes);
                next.Tracks.Add(t);
                next.ByKey[t.Key] = t;
                // Distinct keeps a pool listed twice from adding the same track twice.
                foreach (var pool in t.Pools.Distinct()) next.Pools[pool].Add(t);
                Plugin.Verbose($"Track {t.Id} ({t.Key:X8}): pools {string.Join(",", t.Pools)}, files {string.Join(", ", t.Files().Select(f => f.Name))}");
            }

            // A boot sound that fails to read is dropped alone, and its bytes then stay out of the
            // hash.
            if (!string.IsNullOrWhiteSpace(file.BootSound))
            {
                try
                {
                    next.Boot = AudioFile.Read(folder, file.BootSound);
                    hash = Fnv(hash, next.Boot.Bytes);
                }
                catch (Exception ex)
                {
                    Plugin.L.LogError($"Boot sound left out: {ex.Message}");
                }
            }
            next.BootVolume = file.BootVolume;
            next.Hash = hash;
            Plugin.L.LogMessage($"Playlist: {next.Tracks.Count} tracks ({string.Join(", ", next.Pools.Select(p => $"{p.Key} {p.Value.Count}"))}) from {folder}, hash {hash:X8}");
        }

        /// <summary>Reads the files an entry names, and makes the muffled copies the settings ask for.</summary>
        private static void LoadFiles(string folder, TrackDef t)
        {
            // Any read failure here propagates to Read's catch, so the whole track is left out.
            var cutoff = PluginConfig.SuspenseCutoffHz.Value;
            t.LoopFile = AudioFile.Read(folder, t.Loop);
            t.LeadInFile = t.LeadIn != null ? AudioFile.Read(folder, t.LeadIn) : null;
            t.StingerFile = t.Stinger != null ? AudioFile.Read(folder, t.Stinger) : null;
            t.SuspenseFile = t.Suspense != null ? AudioFile.Read(folder, t.Suspense) : null;
            if (t.SuspenseLayer != null)
            {
                var layer = AudioFile.Read(folder, t.SuspenseLayer);
                // Layer choice: an explicit SuspenseLayer (muffled only if asked), else a muffled
                // copy of the loop when there is no Suspense bed. With a bed and no SuspenseLayer,
                // LayerFile stays null.
                t.LayerFile = t.MuffleSuspenseLayer ? AudioFile.Muffled(layer, cutoff) : layer;
            }
            else if (t.SuspenseFile == null)
            {
                t.LayerFile = AudioFile.Muffled(t.LoopFile, cutoff);
            }
            // Bpm picks the unit. For example, with Bpm 120 and LeadInCloseBars 0, no muffled
            // LeadIn copy is made even when a LeadIn exists.
            var close = t.Bpm > 0 ? PluginConfig.LeadInCloseBars.Value : PluginConfig.LeadInCloseSeconds.Value;
            if (t.LeadInFile != null && close > 0) t.LeadInLayerFile = AudioFile.Muffled(t.LeadInFile, cutoff);
        }

        private static string TrackName(JsonNode? entry) =>
            entry is JsonObject o && o.FirstOrDefault(p => p.Key.Equals("Id", StringComparison.OrdinalIgnoreCase)).Value is JsonValue v ? v.ToString() : "no Id";

        /// <summary>FNV-1a: the same on every machine.</summary>
        private static uint Fnv(uint hash, byte[] data)
        {
            // Each byte is XORed in, then multiplied by the FNV prime 16777619. In C#'s default
            // unchecked context, uint wraps modulo 2^32.
            foreach (var b in data) hash = (hash ^ b) * 16777619;
            return hash;
        }
    }
}
