namespace FE3HAccess.Game;

/// <summary>The health the battle has shown for each unit, kept across polls.</summary>
/// <remarks>
/// For each slot this keeps the highest reading seen for the current occupant.
/// A unit's HP can then be given before its menu is opened. The reading starts
/// again when the occupant changes or its level drops. All readings are
/// dropped after a stretch of polls with no battle open.
/// </remarks>
internal sealed class HpTracker
{
    /// <summary>Polls with no open battle before the readings are thrown away.</summary>
    internal const int NewBattlePolls = 30;

    private readonly Dictionary<int, (int Person, int Level, int Hp)> _high = new();
    private int _outside;

    internal void Reset() { _high.Clear(); _outside = 0; }

    internal void Update(BattleSnapshot? s, IReadOnlyList<BattleUnit> units)
    {
        if (s == null)
        {
            // The counter stops at the limit, so the readings are cleared once per stretch outside
            // a battle, not on every poll.
            if (_outside < NewBattlePolls && ++_outside == NewBattlePolls) _high.Clear();
            return;
        }
        _outside = 0;

        foreach (var e in units)
        {
            // Units off the map are not recorded.
            if (!e.OnMap) continue;
            // The reading restarts when the slot's occupant changes or its level drops; otherwise
            // the highest HP is kept.
            _high[e.Slot] = _high.TryGetValue(e.Slot, out var prev) && prev.Person == e.Person && e.Level >= prev.Level
                ? (e.Person, e.Level, Math.Max(prev.Hp, e.Hp)) : (e.Person, e.Level, e.Hp);
        }
    }

    /// <summary>
    /// A slot never seen on the map gives null.
    /// </summary>
    internal int? Seen(int slot) => _high.TryGetValue(slot, out var v) ? v.Hp : null;
}
