namespace FE3HAccess.Game;

/// <summary>
/// Notices the wall: a push of at least <see cref="Push"/> held for <see cref="Window"/>
/// while the car stays within <see cref="Still"/> of where it is. A held bump sounds again
/// no sooner than <see cref="RepeatMs"/> after the last one.
/// </summary>
internal sealed class Bump
{
    /// <summary>The push that counts as a wall.</summary>
    internal const double Push = 0.4;

    /// <summary>How far the car may move over the window and still count as stuck.</summary>
    internal const double Still = 10.0;

    /// <summary>How long the push must last, in milliseconds.</summary>
    internal const long Window = 400;

    /// <summary>The least time between two sounded bumps, in milliseconds.</summary>
    internal const long RepeatMs = 550;

    /// <summary>
    /// Timestamped positions kept only for the last Window milliseconds.
    /// </summary>
    private readonly System.Collections.Generic.List<(long T, double X, double Z)> _trail = new();
    private long _since = -1;
    /// <summary>
    /// Halved so nowMs minus it cannot overflow, and the first held bump always plays.
    /// </summary>
    private long _lastPlay = long.MinValue / 2;
    private bool _blocked;

    internal Event Update(double? push, double x, double z, long nowMs)
    {
        // A missing push or one under the threshold ends any bump and clears the trail.
        if (push is not { } v || v < Push)
        {
            Reset();
            return default;
        }
        if (_since < 0) _since = nowMs;

        _trail.Add((nowMs, x, z));
        _trail.RemoveAll(s => nowMs - s.T > Window);

        // Needs the push held a full window and every kept sample within Still of the present
        // spot.
        bool held = nowMs - _since >= Window
            && _trail.TrueForAll(s => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) <= Still * Still);
        if (!held) // moving, or not long enough yet: arm the next bump again
        {
            _blocked = false;
            return default;
        }

        // Start is true only on the first held frame after a release or a move.
        bool start = !_blocked;
        _blocked = true;
        // Start and Play are apart: a new bump inside RepeatMs of the last play is marked but
        // stays silent.
        bool play = nowMs - _lastPlay >= RepeatMs;
        if (play) _lastPlay = nowMs;
        return new Event(play, start);
    }

    /// <summary>Forgets the trail, so the next push starts fresh.</summary>
    internal void Reset()
    {
        _trail.Clear();
        _since = -1;
        _blocked = false;
    }

    /// <summary>
    /// The stick's x-y turned into the world by the heading. Unit length when the stick is
    /// pushed; zero on a stick at rest.
    /// </summary>
    internal static (double X, double Z) World(double sx, double sy, double fx, double fz)
    {
        // The heading rotates the stick; sy is forward along (fx, fz), sx sideways.
        double wx = fx * sy - fz * sx, wz = fz * sy + fx * sx;
        double m = Math.Sqrt(wx * wx + wz * wz);
        return m < 1e-9 ? (0, 0) : (wx / m, wz / m);
    }

    /// <param name="Play">This one sounds.</param>
    /// <param name="Start">The bump is a new one.</param>
    internal readonly record struct Event(bool Play, bool Start);
}
