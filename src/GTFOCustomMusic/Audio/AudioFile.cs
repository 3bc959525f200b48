/*
 * Loads a WAV or OGG Vorbis file fully into memory, reads its channel count, sample rate and frame
 * length up front, and decodes it on demand into interleaved float samples. Read gets that
 * metadata from NVorbis for OGG or from the Wav header parser for WAV, and rejects anything that
 * is not mono or stereo with a positive length. Decode parses the same bytes again each time it
 * runs. Muffled copies share the original bytes and pass the whole decoded buffer through the Dsp
 * zero-phase low-pass before returning it.
 */
using System;
using System.IO;
using System.Text;
using NVorbis;

namespace GTFOCustomMusic.Audio;

/// <summary>
/// A loaded source file, ready to decode: PCM WAV or OGG Vorbis.
/// </summary>
public sealed class AudioFile
{
    public string Name { get; private set; }
    public byte[] Bytes { get; private set; }
    public bool IsOgg { get; private set; }
    public int Channels { get; private set; }
    public int Rate { get; private set; }
    public long Frames { get; private set; }
    public double Seconds => (double)Frames / Rate;

    /// <summary>For a muffled copy (<see cref="Muffled"/>): the file it derives from and the lowpass corner.</summary>
    public AudioFile? Source { get; private set; }
    public float CutoffHz { get; private set; }

    /// <summary>A copy of a file that shares its bytes and is low-pass filtered when decoded.</summary>
    public static AudioFile Muffled(AudioFile src, float cutoffHz) => new()
    {
        Name = src.Name + " (muffled)", Bytes = src.Bytes, IsOgg = src.IsOgg, Channels = src.Channels,
        Rate = src.Rate, Frames = src.Frames, Source = src, CutoffHz = cutoffHz,
    };

    public static AudioFile Read(string folder, string relPath)
    {
        var path = Path.Combine(folder, relPath);
        var f = new AudioFile { Name = relPath, Bytes = File.ReadAllBytes(path) };
        var ext = Path.GetExtension(relPath).ToLowerInvariant();

        // Channels/Rate come from the file.
        if (ext == ".ogg")
        {
            f.IsOgg = true;
            using var r = new VorbisReader(new MemoryStream(f.Bytes), closeOnDispose: true);
            f.Channels = r.Channels;
            f.Rate = r.SampleRate;
            f.Frames = r.TotalSamples;
        }
        else if (ext == ".wav")
        {
            var hdr = Wav.ReadHeader(f.Bytes);
            f.Channels = hdr.Channels;
            f.Rate = hdr.Rate;
            // BlockAlign is the byte size of one frame across all channels. For example, 16-bit
            // stereo has a block of 4, so 400000 data bytes give 100000 frames, and integer
            // division drops any trailing partial frame.
            f.Frames = hdr.DataLength / hdr.BlockAlign;
        }
        else
        {
            throw new NotSupportedException($"{relPath}: only .ogg and .wav are supported (convert with tools/convert.sh)");
        }

        if (f.Channels is < 1 or > 2) throw new NotSupportedException($"{relPath}: {f.Channels} channels");
        if (f.Frames <= 0) throw new InvalidDataException($"{relPath}: empty or unknown length");
        return f;
    }

    /// <summary>Interleaved float PCM.</summary>
    public float[] Decode()
    {
        // checked throws OverflowException when the total sample count exceeds int range, instead
        // of allocating a wrapped, wrong-sized buffer.
        var n = checked((int)(Frames * Channels));
        var pcm = new float[n];
        if (IsOgg)
        {
            using var r = new VorbisReader(new MemoryStream(Bytes), closeOnDispose: true);
            // Reads in chunks of at most 65536 samples. If the reader runs dry early, the rest of
            // the array keeps its default zeros, which play as silence.
            for (var got = 0; got < n;)
            {
                var read = r.ReadSamples(pcm, got, Math.Min(64 * 1024, n - got));
                if (read <= 0) break;
                got += read;
            }
        }
        else
        {
            Wav.Decode(Bytes, pcm);
        }

        // Muffled copy: filter the whole decoded signal here.
        if (Source is not null) Dsp.ZeroPhaseLowPass(pcm, Channels, Rate, CutoffHz);
        return pcm;
    }
}

internal static class Wav
{
    public struct Header
    {
        public int Format, Channels, Rate, BlockAlign, Bits;
        public int DataOffset, DataLength;
    }

    public static Header ReadHeader(byte[] b)
    {
        // Only the magic at offsets 0 and 8 is checked; the RIFF size field at bytes 4 to 7 is
        // ignored.
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
            throw new InvalidDataException("not a RIFF/WAVE file");

        var h = new Header();
        var p = 12;
        while (p + 8 <= b.Length)
        {
            var tag = Encoding.ASCII.GetString(b, p, 4);
            var size = BitConverter.ToInt32(b, p + 4);
            var d = p + 8;
            if (tag == "fmt ")
            {
                h.Format = BitConverter.ToUInt16(b, d);
                h.Channels = BitConverter.ToUInt16(b, d + 2);
                h.Rate = BitConverter.ToInt32(b, d + 4);
                h.BlockAlign = BitConverter.ToUInt16(b, d + 12);
                h.Bits = BitConverter.ToUInt16(b, d + 14);
                // WAVE_FORMAT_EXTENSIBLE: the real format is the low word of the SubFormat GUID.
                if (h.Format == 0xFFFE && size >= 26) h.Format = BitConverter.ToUInt16(b, d + 24);
            }
            else if (tag == "data")
            {
                h.DataOffset = d;
                // Clamped to the bytes actually present, so a truncated file decodes only what it
                // holds.
                h.DataLength = Math.Min(size, b.Length - d);
                break;
            }
            // Chunks are padded to an even length. For example, size 11 with d at 20 moves p to
            // 32, skipping one pad byte.
            p = d + size + (size & 1);
        }
        // A real data chunk starts at offset 20 or later, so 0 means none was found. A zero
        // BlockAlign would also make the frame count in Read divide by zero.
        if (h.DataOffset == 0 || h.BlockAlign == 0) throw new InvalidDataException("missing fmt/data chunk");

        // Accepts only integer PCM at 16, 24 or 32 bits, or 32-bit float; 8-bit PCM is refused.
        var pcm = h.Format == 1 && h.Bits is 16 or 24 or 32;
        var flt = h.Format == 3 && h.Bits == 32;
        if (!pcm && !flt) throw new NotSupportedException($"WAV format {h.Format}/{h.Bits}-bit");
        return h;
    }

    public static void Decode(byte[] b, float[] dst)
    {
        var h = ReadHeader(b);
        var bytes = h.Bits / 8;
        // The loop stops at whichever ends first, the destination array or the data chunk.
        for (int i = h.DataOffset, o = 0; o < dst.Length && i + bytes <= h.DataOffset + h.DataLength; o++, i += bytes)
        {
            // For 24-bit samples, three bytes are joined, then shifted left 8 and arithmetically
            // right 8 to sign-extend bit 23. For example, bytes FF FF FF give -1 before scaling.
            dst[o] = h.Format == 3
                ? BitConverter.ToSingle(b, i)
                : h.Bits == 16 ? BitConverter.ToInt16(b, i) / 32768f
                : h.Bits == 24 ? ((b[i] | (b[i + 1] << 8) | (b[i + 2] << 16)) << 8 >> 8) / 8388608f
                : BitConverter.ToInt32(b, i) / 2147483648f;
        }
    }
}

/// <summary>
/// Zero-phase (forward+backward) RBJ low-pass over interleaved frames, used for muffled copies (<see cref="AudioFile.Muffled"/>).
/// </summary>
internal static class Dsp
{
    public static void ZeroPhaseLowPass(float[] pcm, int channels, int rate, float cutoffHz)
    {
        var frames = pcm.Length / channels;
        if (frames == 0) return;
        // The cutoff is clamped to between 20 Hz and 45% of the rate, keeping it below Nyquist.
        // For example, 1000 Hz at 48000 Hz gives w0 ≈ 0.1309.
        var w0 = 2 * Math.PI * Math.Clamp(cutoffHz, 20, rate * 0.45f) / rate;
        var cos = Math.Cos(w0);
        var alpha = Math.Sin(w0) / (2 * Math.Sqrt(0.5)); // Butterworth (Q = 1/sqrt(2))
        var a0 = 1 + alpha;
        // The coefficients are divided by a0 up front so the per-sample update needs no division;
        // b2 equals b0, which is why the update reuses b0.
        var b0 = (1 - cos) / 2 / a0;
        var b1 = (1 - cos) / a0;
        var a1 = -2 * cos / a0;
        var a2 = (1 - alpha) / a0;

        // Settle prologue: up to 1s run through the filter before each pass without writing, so the pass starts settled.
        var prologue = Math.Min(frames, rate);
        for (var c = 0; c < channels; c++)
        {
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            // The closure updates the history variables of the current channel only, since they
            // are reset per channel.
            void At(int frame, bool write)
            {
                var i = frame * channels + c;
                var x = pcm[i];
                var y = b0 * x + b1 * x1 + b0 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                if (write) pcm[i] = (float)y;
            }
            // The warm-up runs over the last prologue frames, so the state at frame 0 carries on
            // from the end of the signal as if it looped.
            for (var f = frames - prologue; f < frames; f++) At(f, false);
            for (var f = 0; f < frames; f++) At(f, true);
            // Clearing the state keeps the backward pass independent of the forward one.
            x1 = x2 = y1 = y2 = 0;
            // The backward warm-up walks the first frames in reverse, so the reversed pass enters
            // the last frame with state from the start. The two passes cancel each other's phase
            // shift and square the magnitude response.
            for (var f = prologue - 1; f >= 0; f--) At(f, false);
            for (var f = frames - 1; f >= 0; f--) At(f, true);
        }
    }
}
