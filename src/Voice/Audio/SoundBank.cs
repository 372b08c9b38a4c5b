using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FE3HAccess.Voice.Audio;

/// <summary>
/// The program's sounds as samples: read from the bank --pack-sounds writes, or from the sound
/// folder, and made ready to loop.
/// </summary>
internal static class SoundBank
{
    /// <summary>
    /// Sounds' load function: a .wav by file name as mono floats at 44.1 kHz, from the bank file
    /// when there is one, else from the folder; null when it is in neither or can't be read (the
    /// program ships no recorded sounds, so a missing one is silent).
    /// </summary>
    internal static Func<string, float[]?> Loader(string bankFile, string folder)
    {
        IReadOnlyDictionary<string, byte[]>? bank = null;
        if (File.Exists(bankFile))
            try { bank = SoundPack.Read(File.ReadAllBytes(bankFile)); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            { Log.Warn($"[Sound] the sound bank {bankFile} can't be read: {e.Message}"); }
        return name =>
        {
            var path = Path.Combine(folder, name);
            var wav = bank != null ? bank.GetValueOrDefault(name) : File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (wav == null) { Log.Info($"[Sound] no {name}"); return null; }
            try { return Decode(wav); }
            catch (Exception e) { Log.Warn($"[Sound] {name} can't be read: {e.Message}"); return null; }
        };
    }

    /// <summary>A WAV file's samples, its channels averaged to one, at 44.1 kHz.</summary>
    internal static float[] Decode(byte[] wav)
    {
        using var reader = new WaveFileReader(new MemoryStream(wav));
        ISampleProvider s = reader.ToSampleProvider();
        if (s.WaveFormat.Channels == 2) s = new StereoToMonoSampleProvider(s) { LeftVolume = 0.5f, RightVolume = 0.5f };
        else if (s.WaveFormat.Channels != 1) throw new InvalidDataException($"{s.WaveFormat.Channels} channels");
        if (s.WaveFormat.SampleRate != AudioOut.Format.SampleRate) s = new WdlResamplingSampleProvider(s, AudioOut.Format.SampleRate);
        var samples = new List<float>();
        var chunk = new float[4096];
        for (int n; (n = s.Read(chunk, 0, chunk.Length)) > 0;) samples.AddRange(chunk.AsSpan(0, n));
        return samples.ToArray();
    }

    /// <summary>
    /// A loop with no step where it wraps: the last fade samples are cross-faded into the first
    /// ones and cut from the end, so the end runs on into what followed it in the recording.
    /// </summary>
    internal static float[] Seamless(float[] mono, int fade)
    {
        fade = Math.Min(fade, mono.Length / 2);
        var loop = mono[..(mono.Length - fade)];
        for (int i = 0; i < fade; i++)
        {
            float t = (float)i / fade;
            loop[i] = mono[i] * t + mono[mono.Length - fade + i] * (1 - t);
        }
        return loop;
    }
}
