namespace FE3HAccess.Voice.Audio;

/// <summary>
/// The fishing reel's beats: two low ticks and a high one, each placed on the output's clock at
/// the time FishingReel gives it (which already holds reel_lead_ms: Update takes the lead).
/// </summary>
internal sealed class BeatTrack : Voice
{
    // The ticks' pitches: the last, high one is the one to press on.
    internal const int LowHz = 660, HighHz = 1320;
    // The same base gain as the reel_volume preview (Sounds).
    internal const float Gain = 0.5f;

    private static readonly float[] Low = Click(LowHz), High = Click(HighHz);
    private readonly AudioOut _output;
    // The beats placed, by index: their mixer frame; the mixer starts each at its frame.
    private readonly long?[] _frames = new long?[3];
    private readonly bool[] _started = new bool[3];
    private float _gain;
    // Ticks sounding: the samples and how far in (below zero: frames still to wait).
    private readonly List<(float[] tick, int at)> _playing = [];

    internal BeatTrack(AudioOut output)
    {
        _output = output;
        output.Add(this);
    }

    /// <summary>A 30 ms tick at hz: a sine with a 1 ms attack and a fast decay.</summary>
    internal static float[] Click(int hz)
    {
        const int n = 1323;    // 30 ms at 44.1 kHz
        var s = new float[n];
        for (int i = 0; i < n; i++)
            s[i] = (float)(Math.Sin(2 * Math.PI * hz * i / 44100) * Math.Min(1.0, i / 44.1) * Math.Pow(1 - (double)i / n, 3));
        return s;
    }

    /// <summary>
    /// Each poll: the beats' times (null while there are none: no ring, or the ring judged), on the
    /// clock of nowMs, at volume (reel_volume / 100). A beat already started is not placed again;
    /// the others follow the newest times. A beat whose time has passed is dropped. The output's
    /// Tick wakes the device while beats wait.
    /// </summary>
    internal void Play(IReadOnlyList<double>? beats, double nowMs, float volume)
    {
        long[] frames = beats == null ? [] : beats.Take(3).Select(b => _output.FrameAt(nowMs, b)).ToArray();
        lock (Gate)
        {
            _gain = Gain * volume;
            if (beats == null) { Array.Clear(_frames); Array.Clear(_started); return; }
            for (int i = 0; i < frames.Length; i++)
                if (!_started[i])
                    _frames[i] = volume > 0 && beats[i] >= nowMs ? frames[i] : null;
        }
    }

    internal override bool Sounding { get { lock (Gate) return _playing.Count > 0 || _frames.Any(f => f != null); } }

    internal override void Mix(float[] buffer, int offset, int frames, long at)
    {
        lock (Gate)
        {
            for (int i = 0; i < 3; i++)
                if (_frames[i] is { } f && f < at + frames)
                {
                    // A beat placed in a stretch already mixed starts at once.
                    _playing.Add((i == 2 ? High : Low, -(int)Math.Max(0, f - at)));
                    _frames[i] = null;
                    _started[i] = true;
                }
            for (int p = 0; p < _playing.Count; p++)
            {
                var (tick, played) = _playing[p];
                for (int i = Math.Max(0, -played); i < frames && played + i < tick.Length; i++)
                {
                    float s = tick[played + i] * _gain;
                    buffer[offset + 2 * i] += s;
                    buffer[offset + 2 * i + 1] += s;
                }
                _playing[p] = (tick, played + frames);
            }
            _playing.RemoveAll(t => t.at >= t.tick.Length);
        }
    }
}
