using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FE3HAccess.Voice.Audio;

/// <summary>
/// Everything that can sound, one mixer, one clock: the voices added here are mixed into one
/// stereo stream, played through winmm (WaveOutEvent). The clock is the mixer's frame count.
/// The device runs while something sounds or is wanted, and pauses after IdleMs of quiet.
/// Without a device the mixer is still there and nothing is heard.
/// </summary>
internal sealed class AudioOut : IDisposable
{
    /// <summary>44.1 kHz stereo float: every voice is mono, panned into the two channels.</summary>
    internal static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    // After this long with nothing sounding and nothing wanted, the device is paused.
    internal const long IdleMs = 3000;

    private readonly object _gate = new();
    private readonly List<Voice> _voices = [];
    private readonly HashSet<object> _wanted = [];
    private long _frames;
    private long _quietSince;
    private WaveOutEvent? _device;

    /// <summary>The mix, read by the device (or directly, without one).</summary>
    internal ISampleProvider Mixer { get; }

    /// <summary>Frames mixed so far.</summary>
    internal long Frames { get { lock (_gate) return _frames; } }

    internal AudioOut() => Mixer = new Mix(this);

    /// <summary>The output on the default device; silent (and logged) when none can be opened.</summary>
    internal static AudioOut Open()
    {
        var output = new AudioOut();
        try
        {
            // 100 ms in three buffers keeps a sound's start close to its call.
            var device = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 3 };
            device.Init(new SampleToWaveProvider(output.Mixer));
            output._device = device;
            Log.Info("[Sound] output open");
        }
        catch (Exception e)
        {
            Log.Warn($"[Sound] no output device, sounds are silent: {e.Message}");
        }
        return output;
    }

    internal void Add(OneShot shot) => Add((Voice)shot);

    internal void Add(BeaconVoice voice) => Add((Voice)voice);

    internal void Add(BeatTrack beats) => Add((Voice)beats);

    private void Add(Voice v) { lock (_gate) _voices.Add(v); }

    /// <summary>
    /// An owner (a shot, a scene's spot sounds) wants the output running, or no longer does. A
    /// want starts the device at once, so a sound is not held back until the next Tick.
    /// </summary>
    internal void Want(object owner, bool sounding, long nowMs)
    {
        lock (_gate)
        {
            if (sounding) _wanted.Add(owner);
            else if (_wanted.Remove(owner) && _wanted.Count == 0) _quietSince = nowMs;
        }
        if (sounding) Wake();
    }

    /// <summary>Keeps the device running while anything sounds; pauses it after IdleMs of quiet.</summary>
    internal void Tick(long nowMs)
    {
        bool busy;
        lock (_gate) busy = _wanted.Count > 0 || _voices.Any(v => v.Sounding);
        if (busy) { _quietSince = nowMs; Wake(); return; }
        if (_device is { PlaybackState: PlaybackState.Playing } d && nowMs - _quietSince >= IdleMs)
            d.Pause();
    }

    private void Wake()
    {
        if (_device is { } d && d.PlaybackState != PlaybackState.Playing) d.Play();
    }

    /// <summary>
    /// The mixer frame that is heard at atMs, seen from nowMs (the same clock): the device's
    /// position (without a device, the frames mixed) plus the time between.
    /// </summary>
    internal long FrameAt(double nowMs, double atMs)
    {
        long heard = Frames;
        if (_device is { } d)
            try { heard = d.GetPosition() / Format.BlockAlign; }
            catch (Exception) { }
        return heard + (long)Math.Round((atMs - nowMs) * Format.SampleRate / 1000);
    }

    public void Dispose()
    {
        _device?.Dispose();
        _device = null;
    }

    private sealed class Mix(AudioOut output) : ISampleProvider
    {
        public WaveFormat WaveFormat => Format;

        public int Read(float[] buffer, int offset, int count)
        {
            // Cleared one by one: the device's buffer may be a byte array seen as floats (NAudio's
            // WaveBuffer), which Array.Clear would count in bytes.
            for (int i = 0; i < count; i++) buffer[offset + i] = 0;
            lock (output._gate)
            {
                int frames = count / 2;
                foreach (var v in output._voices) v.Mix(buffer, offset, frames, output._frames);
                output._frames += frames;
            }
            return count;
        }
    }
}

/// <summary>
/// A sound source in the mixer: adds its frames into the stereo buffer. Its settings change on
/// the program's thread while the mixer reads it, so both go through Gate.
/// </summary>
internal abstract class Voice
{
    protected readonly object Gate = new();

    /// <summary>Whether it would be heard now.</summary>
    internal abstract bool Sounding { get; }

    /// <summary>Adds frames (interleaved left, right) into buffer from offset; at is the mixer's
    /// frame count at the first of them.</summary>
    internal abstract void Mix(float[] buffer, int offset, int frames, long at);
}
