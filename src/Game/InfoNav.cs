/*
 * Follows the player's formation during battle preparation and reads a stat-change screen aloud.
 * StartPositions is polled with each battle snapshot. A change of selected slot records the picked
 * unit and every player unit's square. Later polls compare positions against that record to
 * announce a move or a swap, and give up after a countdown of polls with nothing selected.
 * StatBonusView reads before and after stat bytes from a menu widget and builds a one-line summary
 * of the changes, plus a two-buffer panel listing every stat.
 */
using System.Globalization;

namespace FE3HAccess.Game;

internal sealed class StartPositions
{
    private readonly Action<string> _say;
    private readonly int _window;
    private int? _selectedSlot;
    /// <summary>
    /// The picked unit's person and its square at selection; cleared once a move or swap is
    /// announced or the countdown runs out.
    /// </summary>
    private (int Person, int X, int Y)? _picked;
    /// <summary>
    /// Every player person's square at the moment of selection, used to recognise the other half of
    /// a swap.
    /// </summary>
    private Dictionary<int, (int X, int Y)> _squares = new();
    private int _left;
    internal StartPositions(Action<string> say, int window = 60)
    {
        _say = say;
        _window = window;
    }
    internal void Reset()
    {
        _selectedSlot = null;
        _picked = null;
        _left = 0;
    }
    internal void Update(BattleContext ctx, BattleSnapshot s)
    {
        if (s == null || !s.Prep)
        {
            Reset();// Once preparation has ended the formation is decided: nothing may announce what is no longer chosen.
            return;
        }
        var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        var selected = BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout);
        if (_picked is { } picked)
        {
            (int Person, int X, int Y) where = picked;
            var mine = Find(units, u => u.Team == BattleReader.TeamPlayer && u.Person == where.Person);
            // A move that is neither a swap nor onto a free start square leaves _picked set, so a
            // later poll can still confirm it.
            if (mine is { } unit && (unit.X != where.X || unit.Y != where.Y))
            {
                var movedName = ctx.UnitName(unit);
                // A swap partner is a different player unit now on the picked unit's old square
                // whose recorded square is the picked unit's new one. Example: A is selected at
                // (3,4) and B is recorded at (5,6); once A stands at (5,6) and B at (3,4), this
                // finds B.
                var swapped = Find(units, u => u.Team == BattleReader.TeamPlayer && u.Person != where.Person && u.X == where.X && u.Y == where.Y
                    && _squares.TryGetValue(u.Person, out var held) && held.X == unit.X && held.Y == unit.Y);
                bool movedToEmpty = swapped == null && BattleReader.EmptyStarts(ctx.Mem, ctx.Main, ctx.Layout).Contains((where.X, where.Y));
                if (swapped != null || movedToEmpty)
                {
                    if (movedName != null)
                    {
                        _say.Invoke(swapped != null ? $"{movedName} swapped with {ctx.UnitName(swapped.Value)}." : $"{movedName} moved.");
                    }
                    _picked = null;
                }
            }
        }
        // A selection change replaces the snapshot and restarts the countdown, and the early
        // return skips the countdown on that poll.
        if (selected != _selectedSlot)
        {
            _selectedSlot = selected;
            if (selected != null && Find(units, u => u.Slot == selected.Value && u.Team == BattleReader.TeamPlayer) is { } unit)
            {
                _picked = (unit.Person, unit.X, unit.Y);
                _squares = units.Where(u => u.Team == BattleReader.TeamPlayer).GroupBy(u => u.Person)
                    .ToDictionary(g => g.Key, g => (g.First().X, g.First().Y));
                _left = _window;
                var name = ctx.UnitName(unit);
                if (name != null)
                {
                    _say.Invoke($"{name} selected.");
                }
            }
            return;
        }
        // _left counts Update calls, not time: with the default window, the picked unit is
        // forgotten after 60 polls with nothing selected.
        if (selected == null && _picked != null)
        {
            _left--;
            if (_left <= 0)
            {
                _picked = null;
            }
        }
    }
    private static BattleUnit? Find(IReadOnlyList<BattleUnit> units, Func<BattleUnit, bool> match)
    {
        foreach (var unit in units)
        {
            if (match(unit))
            {
                return unit;
            }
        }
        return null;
    }
}


internal static class StatBonusView
{
    internal static MenuView? Read(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var stats = Stats(ctx, w, c);
        if (stats == null)
        {
            return null;
        }
        var unit = Unit(ctx, w, c);
        var bonus = string.Join(", ", stats.Where(s => s.After != s.Before).Select(s => $"{s.Name} {Change(s)}"));
        // The key carries the person and class values, so a change in either gives a new key; the
        // detail is null when no stat changed.
        return new MenuView($"statBonus:{w.Address:X}:{ctx.I32(w.Address + c.Fields["personAt"])}:{ctx.I32(w.Address + c.Fields["classAt"])}",
            ctx.Msg(c.Title) ?? "",
            unit,
            bonus.Length == 0 ? null : bonus);
    }
    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var view = Read(ctx, w, c);
        var stats = view == null ? null : Stats(ctx, w, c);
        if (view == null || stats == null)
        {
            return null;
        }
        return InfoBuffers.PanelOf(view.Key,
            InfoBuffers.Of(view.Title, InfoBuffers.Split(view.Item).ToArray()),
            InfoBuffers.Of(ctx.Msg(c.Texts["statsHeading"]) ?? view.Title,
                stats.Select(s => s.After != s.Before ? string.Create(C, $"{s.Name} {s.After}, {Change(s)}") : string.Create(C, $"{s.Name} {s.After}")).ToArray()));
    }
    /// <summary>
    /// Only called for stats whose values differ: Before 5 and After 7 gives "plus 2", and Before 7
    /// and After 5 gives "minus 2".
    /// </summary>
    private static string Change((string Name, int Before, int After) s) => s.After > s.Before ? string.Create(C, $"plus {s.After - s.Before}") : string.Create(C, $"minus {s.Before - s.After}");
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    private static string? Unit(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var fields = c.Fields;
        // A negative person or class value, or a class at or past classBelow, drops that part; if
        // both parts drop, the unit text is null.
        var name = ctx.I32(w.Address + fields["personAt"]) is int person and >= 0 ? ctx.PersonName(person) : null;
        var className = ctx.I32(w.Address + fields["classAt"]) is int klass and >= 0 && klass < fields.Int("classBelow") ? ctx.Msg(c.Texts["classes"].Plus(klass)) : null;
        var parts = new[] { name, className }.Where(p => p != null).ToArray();
        return parts.Length == 0 ? null : string.Join(", ", parts!);
    }
    private static List<(string Name, int Before, int After)>? Stats(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var fields = c.Fields;
        var count = fields.Int("statCount");
        if (ctx.Bytes(w.Address + fields["beforeAt"], count) is not byte[] before || ctx.Bytes(w.Address + fields["afterAt"], count) is not byte[] after)
        {
            return null;
        }
        var stats = new List<(string, int, int)>();
        for (var i = 0; i < count; i++)
        {
            // Index 0 takes the hit points label, and any other index i takes the i-th entry after
            // the stats text id; one missing label discards every stat.
            var name = ctx.Msg(i == 0 ? c.Texts["hitPoints"] : c.Texts["stats"].Plus(i));
            if (name == null)
            {
                return null;
            }
            stats.Add((name, before[i], after[i]));
        }
        return stats;
    }
}
