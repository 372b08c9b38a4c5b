namespace FE3HAccess.Game;

// The Tea Time countdown as a whole number of seconds.

/// <summary>
/// Gives each whole second of the countdown once, and nothing while the
/// count stays the same.
/// </summary>
internal sealed class TeaTimer
{
    private readonly int _from, _rate;
    /// <summary>
    /// int.MaxValue as the last tick lets the first whole second through.
    /// </summary>
    private int _lastCount = -1, _lastTick = int.MaxValue;

    internal TeaTimer(int fromSeconds, int framesPerSecond) => (_from, _rate) = (fromSeconds, framesPerSecond);

    /// <summary>Seconds remaining, counting the second in progress. Zero when
    /// the rate is not positive.</summary>
    internal static int SecondsLeft(int limit, int count, int rate) =>
        rate > 0 ? (limit - count) / rate + 1 : 0;

    /// <param name="limit">null resets the timer</param>
    /// <param name="count">null when the count could not be read</param>
    /// <returns>whole seconds now announceable, once per value</returns>
    internal int? Update(int? limit, int? count)
    {
        if (limit is not { } l) { _lastCount = -1; _lastTick = int.MaxValue; return null; }
        if (count is not { } n || l <= 0 || n < 0 || n > l || _rate <= 0) return null;
        // A count going back down means the timer restarted, so seconds may be given again.
        if (n < _lastCount) _lastTick = int.MaxValue;
        _lastCount = n;

        int left = SecondsLeft(l, n, _rate);
        // Only seconds within the starting count and below the last one given.
        if (left < 1 || left > _from || left >= _lastTick) return null;
        return _lastTick = left;
    }
}
