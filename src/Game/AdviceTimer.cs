namespace FE3HAccess.Game;

/// <summary>The battle clock's warning by the game's own frame counter: one "N seconds" line on
/// crossing the warn line. A fresh countdown (the count falling back) re-arms.</summary>
internal sealed class AdviceTimer(int warnSeconds, int framesPerSecond)
{
    /// <summary>
    /// For example, 10 seconds at 30 frames per second warns at 300 frames left.
    /// </summary>
    private readonly int _warnFrames = warnSeconds * framesPerSecond;
    private readonly string _words = $"{warnSeconds} seconds";
    private bool _armed;
    private int _last = -1;

    internal string? Update(int? limit, int? count)
    {
        if (limit is not { } l || count is not { } n || l <= 0 || n < 0 || n > l)
        {
            // Only a missing limit clears the state; other bad readings keep it.
            if (limit is null) { _armed = false; _last = -1; }
            return null;
        }
        if (n < _last)
            _armed = false;                              // limit reset: re-arm
        var fresh = _last < 0 || n < _last;
        _last = n;
        var left = l - n;
        if (fresh)
            _armed = left > _warnFrames;                 // no warn from a countdown that started late
        if (!_armed || left > _warnFrames)
            return null;
        // The warning speaks once per countdown.
        _armed = false;
        return _words;
    }
}
