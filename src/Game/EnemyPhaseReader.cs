using FE3HAccess.Core;

namespace FE3HAccess.Game;

/// <summary>
/// Announces what the computer-controlled units do during the enemy phase line by line: a unit
/// appears, vanishes (boarding a flier counts as vanishing — it is active, on the map, not
/// hidden, and gone) or moves to somewhere the player can see. The game's own enemy-phase camera
/// cues were measured and do not exist — the writes the earlier camera proposals rode on happen
/// in every ordinary fight as well — so this leans on what the unit records show.
/// <para/>
/// One limit stays: a unit that moves between map polls is announced at where it ends up, not at
/// the squares between.
/// <para/>
/// Player and allied units are the navigator's business and are not announced here, except one
/// of ours that a computer unit moves onto: that is a body in its way, where the cost of it
/// being a surprise is a wasted click in a situation that is already bad.
/// </summary>
internal sealed class EnemyPhaseReader
{
    private readonly Action<string> _say;

    private Dictionary<int, BattleUnit>? _last;
    private (int Turn, int Phase)? _phase;

    // The slot of the computer unit that most recently moved in the current phase.
    internal int? LastMoved { get; private set; }

    internal EnemyPhaseReader(Action<string> say) => _say = say;

    internal void Reset() { _last = null; LastMoved = null; _phase = null; }

    internal void Update(BattleContext ctx, BattleSnapshot? s, bool pulse = false)
    {
        // A pulse or a missing snapshot drops the previous units, so the next poll only sets a
        // baseline and announces nothing.
        if (s is null || pulse) { Reset(); return; }

        // A new turn or phase forgets LastMoved, so it only ever names a unit that moved in the
        // phase now running.
        if (_phase is not var (turn, phase) || turn != s.Turn || phase != s.Phase)
        {
            _phase = (s.Turn, s.Phase);
            LastMoved = null;
        }

        var cur = new Dictionary<int, BattleUnit>();
        foreach (var u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout)) cur[u.Slot] = u;

        var prev = _last;
        _last = cur;
        // The current units are stored before the phase check, so the first computer-phase poll
        // compares against the units as they stood at the end of the player's phase.
        if (prev is null || s.Phase is not (1 or 2 or 3))
            return; // first snapshot, or not a computer phase: nothing to announce

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // People the player could plausibly bump into, for labelling which of ours was in the way.
        var friendly = cur.Values.Where(u => !u.Hidden).ToList();

        foreach (var u in cur.Values)
        {
            // A slot missing from the previous poll is skipped, so a unit is only announced once
            // it has been seen in two polls in a row.
            if (!u.OnMap || !prev.TryGetValue(u.Slot, out var p)) continue;
            // Only a unit that was hidden-counted and off the map counts as arriving; leaving the
            // map is never announced here.
            bool appeared = !p.OnMap && (p.Flags & BattleReader.FlagHiddenCounted) != 0;
            bool moved = p.OnMap && (p.X != u.X || p.Y != u.Y);
            if (!appeared && !moved) continue;

            string? name = UnitLabel.Of(ctx, u, friendly, u.X, u.Y, withSquare: false);
            if (name is null) continue; // not enough to label well — stay quiet rather than guess

            if (u.Hidden)
            {
                // A flier boarding: gone from play, but not off the map. Worth reporting once,
                // not every poll it stays hidden.
                if (moved && !p.Hidden)
                    _say($"{name} moves out of sight");
                continue;
            }
            // Coordinates are spoken one-based: square 0, 4 reads as "1, 5".
            _say(string.Create(inv,
                $"{name} {(appeared ? "arrives at" : "moves to")} {u.X + 1}, {u.Y + 1}"));
            if (moved) LastMoved = u.Slot;
        }
    }
}
