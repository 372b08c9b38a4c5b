using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace FE3HAccess.Voice;

/// <summary>
/// Short generated sounds that carry meaning without speech: tone sweeps, silence, and joins of
/// them into one 16-bit mono WAV.
/// </summary>
internal static class Earcon
{
    /// <summary>
    /// Samples per second. For example, 100 ms gives 2205 frames, which is 4410 data bytes.
    /// </summary>
    internal const int Rate = 22050;

    // winmm's one-shot player, used by Sound to play a prebuilt WAV from a pointer, asynchronously.
    [DllImport("winmm.dll", EntryPoint = "PlaySoundW")]
    private static extern bool PlaySound(nint sound, nint module, uint flags);
    /// <summary>
    /// The memory flag means the pointer is a whole WAV image. Async returns at once, and
    /// no-default keeps a failed play silent.
    /// </summary>
    private const uint SndAsync = 0x0001, SndNoDefault = 0x0002, SndMemory = 0x0004;

    /// <summary>A linear frequency sweep from fromHz to toHz.</summary>
    internal static byte[] Tone(int fromHz, int toHz, int ms, double volume)
    {
        var frames = Rate * ms / 1000;
        // A 5 ms fade-in, which is 110 frames, avoids a click at the start.
        var fade = Math.Max(1, Rate * 5 / 1000);
        var wav = new byte[44 + frames * 2];
        Header(wav, frames * 2);
        var phase = 0.0;
        for (var i = 0; i < frames; i++)
        {
            // frac runs from 0 to 1 inclusive. Max keeps a single-frame tone from dividing by
            // zero.
            var frac = (double)i / Math.Max(1, frames - 1);
            // The phase accumulates per sample, so the sweep has no jumps as the frequency
            // changes.
            phase += 2 * Math.PI * (fromHz + (toHz - fromHz) * frac) / Rate;
            // The envelope rises over the fade, then decays linearly to zero at the last frame.
            var envelope = Math.Min(1.0, (double)i / fade) * (1 - frac);
            var sample = (short)Math.Round(Math.Sin(phase) * envelope * volume * 32767);
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 2), sample);
        }
        return wav;
    }

    /// <summary>Silence, as bytes, with the matching header so the parts can be joined into one file.</summary>
    internal static byte[] Silence(int ms)
    {
        var frames = Rate * ms / 1000;
        var wav = new byte[44 + frames * 2];
        Header(wav, frames * 2);
        return wav;
    }

    /// <summary>Concatenate WAVs of the same format into one.</summary>
    internal static byte[] Join(params byte[][] wavs)
    {
        // Every input is taken to start with this 44-byte header. Only the bytes after it are
        // copied.
        var data = wavs.Sum(w => w.Length - 44);
        var wav = new byte[44 + data];
        Header(wav, data);
        var at = 44;
        foreach (var w in wavs)
        {
            w.AsSpan(44).CopyTo(wav.AsSpan(at));
            at += w.Length - 44;
        }
        return wav;
    }

    /// <summary>
    /// A 44-byte PCM header: RIFF size is 36 plus the data, 1 channel, byte rate is Rate * 2, block
    /// align is 2, and 16 bits per sample.
    /// </summary>
    private static void Header(byte[] w, int dataBytes)
    {
        "RIFF"u8.CopyTo(w);
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(4), (uint)(36 + dataBytes));
        "WAVEfmt "u8.CopyTo(w.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(22), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(24), (uint)Rate);
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(28), (uint)(Rate * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(32), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(34), 16);
        "data"u8.CopyTo(w.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(40), (uint)dataBytes);
    }

    /// <summary>
    /// A prebuilt WAV held in unmanaged memory, so winmm can play it asynchronously from a pointer.
    /// </summary>
    internal sealed class Sound
    {
        private readonly nint _wav;
        internal Sound(byte[] wav)
        {
            // Never freed: the buffer stays reachable for the lifetime of the process, since an
            // asynchronous play may still be reading it.
            _wav = Marshal.AllocHGlobal(wav.Length);
            Marshal.Copy(wav, 0, _wav, wav.Length);
        }

        internal void Play()
        {
            // Without winmm the sound is skipped instead of throwing.
            try { PlaySound(_wav, 0, SndMemory | SndAsync | SndNoDefault); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        }
    }
}
