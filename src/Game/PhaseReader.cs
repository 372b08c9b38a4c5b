namespace FE3HAccess.Game;

// Says the phase line when the turn or phase changes.
internal sealed class PhaseReader
{
    private readonly System.Action<string> _say;
    /// <summary>
    /// The last turn and phase seen; null forces the next snapshot to count as a change.
    /// </summary>
    private (int Turn, int Phase)? _last;

    internal PhaseReader(System.Action<string> say) { _say = say; }

    internal void Reset() => _last = null;

    internal void Update(BattleContext ctx, BattleSnapshot s)
    {
        // With no snapshot the memory is cleared, so the first phase after a battle resumes is
        // spoken.
        if (s == null) { _last = null; return; }
        var now = (s.Turn, s.Phase);
        if (_last == now) return;
        _last = now;
        // The phase is still recorded during preparation, so the first phase after preparation is
        // only spoken if it differs.
        if (s.Prep) return; // nothing is said during battle preparation
        if (ctx.PhaseLine(s) is { } line) _say(line);
    }
}
