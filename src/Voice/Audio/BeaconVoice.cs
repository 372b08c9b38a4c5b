using FE3HAccess.Game;

namespace FE3HAccess.Voice.Audio;

/// <summary>
/// A mono sound played over and over with GapFrames of silence between plays (none: a loop),
/// panned, at a gain, dulled by a low-pass as Openness falls, at a playback rate. Gain, pan and
/// openness glide toward what Set gives by Smooth a frame, so changes don't click. It is also the
/// walk's beacon (<see cref="IBeacon"/>).
/// </summary>
internal sealed class BeaconVoice(float[] mono, int gapFrames = 0) : Voice, IBeacon
{
    private double _at;
    private bool _inGap;
    private int _silent;
    private float _gain, _pan, _open = 1f, _low;
    private float _toGain, _toPan, _toOpen = 1f, _rate = 1f;
    private bool _playing = true;

    /// <summary>The share of the way to the target each frame; 0.001 is about 23 ms.</summary>
    internal float Smooth { get; init; } = 0.001f;

    /// <summary>Off holds it silent where it is; a voice sounds while it plays and its gain is above zero.</summary>
    internal bool Playing { get { lock (Gate) return _playing; } set { lock (Gate) _playing = value; } }

    /// <summary>1 is the sound as recorded; toward 0 it is duller (a one-pole low-pass).</summary>
    internal float Openness { get { lock (Gate) return _toOpen; } set { lock (Gate) _toOpen = Math.Clamp(value, 0f, 1f); } }

    internal int GapFrames { get; set; } = gapFrames;

    /// <summary>The playback rate: 1.25 plays the sound a quarter faster, and higher.</summary>
    internal float Rate { get { lock (Gate) return _rate; } set { lock (Gate) _rate = value; } }

    /// <summary>Pan -1 is the left only, 1 the right only, 0 both at full gain.</summary>
    internal void Set(float gain, float pan)
    {
        lock (Gate) { _toGain = gain; _toPan = Math.Clamp(pan, -1f, 1f); }
    }

    /// <summary>Back to the sound's start, at its targets without a glide.</summary>
    internal void Restart()
    {
        lock (Gate)
        {
            _at = 0; _inGap = false; _silent = 0; _low = 0;
            _gain = _toGain; _pan = _toPan; _open = _toOpen;
        }
    }

    /// <summary>How much a sound faces the listener: 1 straight ahead, 0.5 at the side, 0 behind.</summary>
    internal static float Front(float ahead) => Math.Clamp((ahead + 1f) / 2f, 0f, 1f);

    public void Set(BeaconSettings s)
    {
        lock (Gate)
        {
            GapFrames = s.GapFrames;
            _toOpen = Math.Clamp(s.Openness, 0f, 1f);
            _rate = s.Rate;
            _toGain = s.Gain; _toPan = Math.Clamp(s.Pan, -1f, 1f);
            _playing = true;
        }
    }

    /// <summary>Fades out where it is; the next Set brings it back in step.</summary>
    public void Quiet() { lock (Gate) _toGain = 0; }

    /// <summary>Silent at once, and the next start is from the sound's beginning.</summary>
    public void Stop()
    {
        lock (Gate) { _playing = false; _toGain = 0; }
        Restart();
    }

    internal override bool Sounding { get { lock (Gate) return _playing && (_toGain > 0 || _gain > 1e-4f); } }

    internal override void Mix(float[] buffer, int offset, int frames, long at)
    {
        lock (Gate)
        {
            if (!_playing || mono.Length == 0 || (_toGain <= 0 && _gain <= 1e-4f)) return;
            for (int i = 0; i < frames; i++)
            {
                _gain += (_toGain - _gain) * Smooth;
                _pan += (_toPan - _pan) * Smooth;
                _open += (_toOpen - _open) * Smooth;
                float x = 0;
                if (_inGap)
                {
                    if (++_silent >= GapFrames) { _inGap = false; _at = 0; }
                }
                else
                {
                    int k = (int)_at;
                    float f = (float)(_at - k);
                    // A loop reads across its end into its start; a sound with a gap ends in silence.
                    float next = k + 1 < mono.Length ? mono[k + 1] : GapFrames > 0 ? 0 : mono[0];
                    x = mono[k] + (next - mono[k]) * f;
                    _at += _rate;
                    if (_at >= mono.Length)
                    {
                        if (GapFrames > 0) { _inGap = true; _silent = 0; _at = 0; }
                        else _at -= mono.Length;
                    }
                }
                _low += (x - _low) * _open;
                float s = _low * _gain;
                buffer[offset + 2 * i] += s * Math.Min(1f, 1f - _pan);
                buffer[offset + 2 * i + 1] += s * Math.Min(1f, 1f + _pan);
            }
        }
    }
}
