namespace FE3HAccess.Game;

/// <summary>
/// Announces a change in the set of marked enemies in player phase: "Marked." or
/// "Unmarked." when the unit under the cursor entered or left the set.
/// </summary>
internal sealed class MarkReader
{
    private readonly Action<string> _say;
    private HashSet<int>? _last;

    internal MarkReader(Action<string> say)
    {
        _say = say;
    }

    /// <summary>
    /// The next update then only records a baseline and says nothing.
    /// </summary>
    internal void Reset() => _last = null;

    internal void Update(BattleContext ctx, BattleSnapshot s)
    {
        if (s is null)
        {
            // no battle: the next one starts from a fresh baseline
            Reset();
            return;
        }

        if (MarkedReach.Slots(ctx) is not { } now)
        {
            return; // the list isn't readable yet
        }

        var set = now.ToHashSet();
        var last = _last;
        // The baseline updates in every phase, so changes outside player phase are absorbed
        // without being announced.
        _last = set;
        if (last is null || s.Phase != Phase.Player || set.SetEquals(last))
        {
            return; // only a change in player phase is news
        }

        // the unit under the cursor is the one the player marked or unmarked
        if (BattleReader.UnitAt(BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout), s.CursorX, s.CursorY) is not { } on)
        {
            return;
        }

        // A set change that doesn't involve the unit under the cursor is not announced.
        if (set.Contains(on.Slot) && !last.Contains(on.Slot))
        {
            _say("Marked.");
        }
        else if (last.Contains(on.Slot) && !set.Contains(on.Slot))
        {
            _say("Unmarked.");
        }
    }
}
