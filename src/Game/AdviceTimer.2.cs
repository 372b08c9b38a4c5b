namespace FE3HAccess.Game;
///<summary>Warns once when a turn timer climbs within a given number of seconds of its limit.</summary>
///<remarks>A count that falls means a new turn rather than the old one winding down.</remarks>
internal sealed class AdviceTimer
{
    private readonly int _warnFrames;
    private readonly string _words;
    ///<summary>Armed while a warning is still to be given this turn.</summary>
    private bool _armed;
    private int _last = -1;
    internal AdviceTimer(int warnSeconds, int framesPerSecond)
    {
        _warnFrames = warnSeconds * framesPerSecond;
        _words = $"{warnSeconds} seconds";
    }
    ///<summary>What to say this frame, or null; each warning is given once.</summary>
    internal string? Update(int? limit, int? count)
    {
        // Any missing, non-positive limit or out-of-range count is ignored; only a missing limit
        // resets the timer, so a single bad read keeps the current turn's state.
        if (limit is not ({ } l and > 0) || count is not ({ } n and >= 0) || n > l)
        {
            if (limit is null) (_armed, _last) = (false, -1);
            return null;
        }
        // A falling count is a new turn, so the old turn's warning state is dropped.
        if (n < _last) _armed = false;
        bool fresh = _last < 0 || n < _last;
        _last = n;
        int remaining = l - n;
        // A turn is armed only if it starts with more than the warning time left; one that starts
        // inside it never warns.
        if (fresh) _armed = remaining > _warnFrames;
        // With 10 seconds at 60 frames, 600 frames, the warning comes when 600 or fewer frames
        // remain, then disarms.
        if (!_armed || remaining > _warnFrames) return null;
        _armed = false;
        return _words;
    }
}
