namespace FE3HAccess.Voice.Audio;

/// <summary>
/// A short sound played once from its start, in the middle, at its base gain times the level
/// Play is given. Playing it again starts it over.
/// </summary>
internal sealed class OneShot(float[] mono, float baseGain) : Voice
{
    private int _at = mono.Length;
    private float _gain;

    internal void Play(float gain)
    {
        lock (Gate) { _at = 0; _gain = baseGain * gain; }
    }

    /// <summary>Still sounding: played and not yet at its end.</summary>
    internal bool Active { get { lock (Gate) return _at < mono.Length; } }

    internal override bool Sounding => Active;

    internal override void Mix(float[] buffer, int offset, int frames, long at)
    {
        lock (Gate)
        {
            int n = Math.Min(frames, mono.Length - _at);
            for (int i = 0; i < n; i++)
            {
                float s = mono[_at + i] * _gain;
                buffer[offset + 2 * i] += s;
                buffer[offset + 2 * i + 1] += s;
            }
            _at += Math.Max(n, 0);
        }
    }
}
