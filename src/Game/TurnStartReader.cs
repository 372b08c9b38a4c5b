using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// After a turn or phase change, watches the HP of each unit on the map for a short window
/// and says the changes that settle in it, as recoveries or losses.
/// </summary>
internal sealed class TurnStartReader(Action<string> say)
{
    internal void Reset()
    {
        _phase = null;
        _window = 0;
        _afterPulse = 0;
        _hp.Clear();
    }

    /// <summary>One poll: per-poll updates need the battle objects and whether work is still in flight.</summary>
    internal void Update(BattleContext ctx, BattleSnapshot? s, bool busy, bool pulse = false)
    {
        // No snapshot means no battle, so all state goes.
        if (s == null) { Reset(); return; }
        // A pulse from a late-staged battle context keeps the next turn change for a while
        // from opening a window.
        if (pulse) _afterPulse = WindowPolls;
        else if (_afterPulse > 0) _afterPulse--;
        (int turn, int phase) = (s.Turn, s.Phase);
        if (_phase is not { } seen || seen != (turn, phase))
        {
            // The first reading after a stage has nothing to compare against, so it only
            // records; a later real transition opens the window.
            bool first = _phase == null;
            _phase = (turn, phase);
            _hp.Clear();
            // No window on the first reading, during preparation, or within WindowPolls of a
            // pulse.
            _window = first || s.Prep || _afterPulse > 0 ? 0 : WindowPolls;
            // Each unit on the map is the baseline the window measures from.
            if (_window > 0)
                foreach (BattleUnit u in BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout))
                    if (u.OnMap) _hp[u.Slot] = (u.Hp, u.Hp, 0);
            return;
        }
        if (_window <= 0) return;
        // Any in-flight work closes the window for the rest of this turn.
        if (busy) { _window = 0; return; }
        _window--;
        IReadOnlyList<BattleUnit> units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        foreach (BattleUnit u in units)
            if (u.OnMap && _hp.TryGetValue(u.Slot, out (int Last, int Live, int Streak) obs))
            {
                // The streak counts repeats of the same reading, so a change needs SettlePolls
                // further polls at one value to be said.
                int streak = u.Hp == obs.Live ? obs.Streak + 1 : 0;
                // A changed gauge is said only once its reading has held steady for a few polls.
                if (u.Hp != obs.Last && streak >= SettlePolls)
                {
                    string? label = UnitLabel.Of(ctx, u, units, u.X, u.Y, withSquare: true);
                    if (label != null)
                    {
                        int change = u.Hp - obs.Last;
                        string verb = change > 0 ? "recovers" : "loses";
                        // Max HP is at least the current HP, so a reading above a low max still
                        // reads sensibly.
                        say(string.Create(CultureInfo.InvariantCulture,
                            $"{label} {verb} {Math.Abs(change)} HP, {u.Hp} of {Math.Max(ctx.MaxHp(u), u.Hp)}"));
                        // Rebasing to the said value means a later change in the window is told as
                        // its own step.
                        _hp[u.Slot] = (u.Hp, u.Hp, streak);  // said: measure from here
                        continue;
                    }
                }
                _hp[u.Slot] = (obs.Last, u.Hp, streak);  // still gauging, or unreadable: record the row
            }
    }

    private (int Turn, int Phase)? _phase;
    private int _window;
    private int _afterPulse;
    private readonly Dictionary<int, (int Last, int Live, int Streak)> _hp = [];
    /// <summary>
    /// Polls a window stays open after a turn or phase change, and the quiet span after a pulse.
    /// </summary>
    internal const int WindowPolls = 300;
    internal const int SettlePolls = 3;
}
