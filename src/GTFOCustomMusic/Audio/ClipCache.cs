using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GTFOCustomMusic.Playlist;
using UnityEngine;

namespace GTFOCustomMusic.Audio;

// Decoded PCM + an uploaded AudioClip for every track we might play.
// Decoding is managed C#; the upload into AudioClip runs on the Unity main thread,
// amortized over frames (~1 MB per frame) so it does not hitch when music is pushed in.
internal static class ClipCache
{
    // Most floats uploaded in one frame.
    private const int UploadFloatsPerFrame = 1 << 18;
    // Time-based budget so slow frames do not take the hit too.
    private const double UploadMsPerFrame = 2;
    /// <summary>
    /// 65536 floats, so one frame's float budget (262144 floats, 4 bytes each = 1 MB) is at most
    /// four chunks.
    /// </summary>
    private const int ChunkFloats = 1 << 16;

    /// <summary>
    /// One background thread drains this queue, so decodes run one at a time in request order.
    /// </summary>
    private static readonly BlockingCollection<(Entry, TaskCompletionSource<float[]>)> DecodeQueue = new();
    private static Thread? _decoder;

    private static readonly Dictionary<AudioFile, Entry> Entries = new();
    private static readonly HashSet<uint> Pinned = new();

    private const int MaxTracksDecoded = 7;
    private const float ProtectSeconds = 5;      // never evict a track used this recently

    /// <summary>
    /// Decoding -&gt; Pcm set and Clip created -&gt; Pcm uploaded in chunks -&gt; Ready, then Pcm
    /// is released.
    /// </summary>
    private sealed class Entry
    {
        public AudioFile File;
        public Task<float[]> Decoding;
        public float[]? Pcm;
        public int Uploaded;            // floats already pushed into Clip
        public AudioClip? Clip;
        public bool Ready;
        public float LastUsed;
        /// <summary>
        /// Written on the main thread and read by the decode thread.
        /// </summary>
        public volatile bool Dropped;
    }

    private static Task<float[]> QueueDecode(Entry e)
    {
        if (_decoder == null)
        {
            _decoder = new Thread(DecodeLoop) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "GTFOCustomMusic decode" };
            _decoder.Start();
        }
        // Tick polls the task, so completing it must not run continuations inline on the decode
        // thread.
        TaskCompletionSource<float[]> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        DecodeQueue.Add((e, tcs));
        return tcs.Task;
    }

    private static void DecodeLoop()
    {
        foreach ((Entry e, TaskCompletionSource<float[]> tcs) in DecodeQueue.GetConsumingEnumerable())
        {
            // The entry was dropped (evicted or cleared) before its turn: skip the decode.
            // A later Get() misses and re-requests through a new entry.
            if (e.Dropped) { tcs.TrySetCanceled(); continue; }
            // A throwing decode becomes a faulted task, which Tick logs.
            try { tcs.TrySetResult(e.File.Decode()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }
    }

    public static void Request(TrackDef t)
    {
        foreach (AudioFile f in t.Files()) Ensure(f);
        // Only the track overload evicts; Request(AudioFile) never does.
        Evict();
    }

    public static void Request(AudioFile f) => Ensure(f);

    private static void Ensure(AudioFile f)
    {
        if (!Entries.TryGetValue(f, out Entry? e))
        {
            e = new Entry { File = f };
            e.Decoding = QueueDecode(e);
            Entries[f] = e;
            Plugin.Verbose("Decoding " + f.Name);
        }
        // Refreshed on every request, so ProtectSeconds counts from the latest use.
        e.LastUsed = Time.realtimeSinceStartup;
    }

    public static void Pin(TrackDef t, bool pinned)
    {
        if (pinned) Pinned.Add(t.Key); else Pinned.Remove(t.Key);
    }

    /// <summary>Returns the clip only when fully uploaded; null means "play a frame later".</summary>
    public static AudioClip? Get(AudioFile? f)
    {
        if (f == null) return null;
        if (!Entries.TryGetValue(f, out Entry? e))
        {
            // Not requested yet (can happen for the boot sound).
            TrackDef? owner = PlaylistStore.Tracks.FirstOrDefault(t => t.Files().Contains(f));
            // A file owned by no track is never queued here and keeps returning null until
            // Request(AudioFile) is called.
            if (owner != null) Request(owner);
            return null;
        }
        e.LastUsed = Time.realtimeSinceStartup;
        return e.Ready ? e.Clip : null;
    }

    /// <summary>
    /// A track with no files counts as ready.
    /// </summary>
    public static bool IsReady(TrackDef t) => t.Files().All(f => Entries.TryGetValue(f, out Entry? e) && e.Ready);

    public static string Describe() =>
        string.Join(" ", Entries.Values.Select(e => e.File.Name + ":" + (e.Ready ? "ok" : e.Pcm != null ? $"{100L * e.Uploaded / e.Pcm.Length}%" : "dec")));

    public static void Tick()
    {
        int budget = UploadFloatsPerFrame;
        Stopwatch sw = Stopwatch.StartNew();
        foreach (Entry e in Entries.Values)
        {
            if (e.Ready) continue;
            if (e.Pcm == null)
            {
                if (!e.Decoding.IsCompleted) continue;
                if (e.Decoding.IsFaulted || e.Decoding.IsCanceled)
                {
                    Plugin.L.LogError($"Decode failed for {e.File.Name}: {e.Decoding.Exception?.GetBaseException().Message}");
                    // The entry is kept, so it is never decoded again; Get returns null for it and
                    // IsReady treats it as done.
                    e.Ready = true;     // give up rather than retry forever
                    continue;
                }
                e.Pcm = e.Decoding.Result;
                e.Clip = AudioClip.Create(e.File.Name, (int)e.File.Frames, e.File.Channels, e.File.Rate, false);
                e.Clip.hideFlags = HideFlags.HideAndDontSave;
            }

            // One shared native array, reused for every chunk, so each upload doesn't allocate a
            // new one.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> chunk = _chunk ??= new(ChunkFloats);
            while (budget > 0 && e.Uploaded < e.Pcm.Length && sw.Elapsed.TotalMilliseconds < UploadMsPerFrame)
            {
                int n = Math.Min(Math.Min(budget, ChunkFloats), e.Pcm.Length - e.Uploaded);
                // Keep whole interleaved frames.
                n -= n % e.File.Channels;
                // Stops when less than one whole frame fits in the budget or the remaining data.
                if (n <= 0) break;
                for (int i = 0; i < n; i++) chunk[i] = e.Pcm[e.Uploaded + i];
                // Length and offset are in frames, not floats; Uploaded stays a multiple of
                // Channels.
                AudioClip.SetData(e.Clip, chunk, n / e.File.Channels, e.Uploaded / e.File.Channels);
                e.Uploaded += n;
                budget -= n;
            }
            GC.KeepAlive(chunk);
            if (e.Uploaded >= e.Pcm.Length)
            {
                // The clip now holds the samples, so the managed copy is released.
                e.Pcm = null;
                e.Ready = true;
                Plugin.Verbose($"Clip ready: {e.File.Name} ({e.File.Seconds:F1}s)");
            }
            // Budget spent: the remaining tracks upload next frame.
            if (budget <= 0 || sw.Elapsed.TotalMilliseconds >= UploadMsPerFrame) return;
        }
    }

    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>? _chunk;

    // Keep at most MaxTracksDecoded tracks decoded; pinned and recently used tracks
    // stay, the least recently used of the rest are dropped first.
    private static void Evict()
    {
        float now = Time.realtimeSinceStartup;
        List<TrackDef> byAge = PlaylistStore.Tracks
            .Where(t => !Pinned.Contains(t.Key) && t.Files().Any(Entries.ContainsKey) &&
                        t.Files().Where(Entries.ContainsKey).All(f => now - Entries[f].LastUsed > ProtectSeconds))
            .OrderBy(t => t.Files().Where(Entries.ContainsKey).Max(f => Entries[f].LastUsed)).ToList();
        // Counts pinned and protected tracks too, so the total can stay above the limit when there
        // are too few candidates.
        int decoded = PlaylistStore.Tracks.Count(t => t.Files().Any(Entries.ContainsKey));
        foreach (TrackDef t in byAge)
        {
            // E.g. 9 decoded with 3 candidates: the two oldest are dropped and the loop stops at
            // 7.
            if (decoded <= MaxTracksDecoded) break;
            foreach (AudioFile f in t.Files()) Drop(f);
            decoded--;
        }
    }

    private static void Drop(AudioFile f)
    {
        if (!Entries.TryGetValue(f, out Entry? e)) return;
        // Set before removal so a still-queued decode is skipped; a decode already running
        // finishes and its result goes unused.
        e.Dropped = true;
        if (e.Clip != null) UnityEngine.Object.Destroy(e.Clip);
        Entries.Remove(f);
        Plugin.Verbose("Evicted " + f.Name);
    }

    public static void Clear()
    {
        // Copied first because Drop removes keys from Entries.
        foreach (AudioFile f in Entries.Keys.ToList()) Drop(f);
        Pinned.Clear();
    }
}
