using System.Collections;
using System.Globalization;
using FE3HAccess.Core;

namespace FE3HAccess.Game;

/// <summary>Reads the battle map cursor: the unit on the square, the square’s
/// terrain and effects, start positions, movement and danger.</summary>
internal sealed class CursorReader
{
    private readonly Action<string> _say;
    private ((int, int) place, bool shown)? _last;
    private bool _lastWasPlayer;
    private int? _lastSelected;
    private readonly Action<StepSound>? _sound;
    internal const string TargetWord = "Target destination";

    internal CursorReader(Action<string> say, Action<StepSound>? sound = null)
    {
        _say = say;
        _sound = sound;
    }

    internal void Reset()
    {
        _last = null;
        _lastWasPlayer = false;
        _lastSelected = null;
    }

    /// <summary>Takes the cursor’s current place as already read, so the next
    /// update speaks only a change.</summary>
    internal void Hold(BattleSnapshot s)
    {
        if (s is null) { Reset(); return; }
        _last = ((s.CursorX, s.CursorY), s.DangerShown);
        _lastWasPlayer = s.Phase == Phase.Map;
    }

    internal void Update(BattleContext ctx, BattleSnapshot s)
    {
        if (s is null) { Reset(); return; }
        var place = (s.CursorX, s.CursorY);
        bool shown = s.DangerShown;
        // With no earlier place, the first update counts as a move.
        bool moved = _last is not { } l || l.place != place;
        bool isPlayer = s.Phase == Phase.Map;
        // Turning to the player phase reads the square again even though the cursor did not move.
        bool enteredPlayerPhase = isPlayer && !_lastWasPlayer;
        bool shownChanged = _last is { } lp && lp.shown != shown;
        // The last place and phase are stored before the early return, so updates during the enemy
        // phase still keep them current.
        _last = (place, shown);
        _lastWasPlayer = isPlayer;
        var prevSelected = _lastSelected;
        // The selection is recorded on every update, so the next update can tell that a selection
        // has just ended.
        _lastSelected = isPlayer ? BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) : null;
        // Nothing is spoken outside the player phase, or when neither the place, the phase nor the
        // danger display changed.
        if (!isPlayer || !(moved || enteredPlayerPhase || shownChanged)) return;

        var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        var unit = BattleReader.UnitAt(units, s.CursorX, s.CursorY);
        var square = BattleReader.Square(ctx.Mem, ctx.Main, ctx.Layout, s, s.CursorX, s.CursorY);
        // The selection has just ended with the cursor on the unit that was
        // selected: her name and place only.
        if (moved && prevSelected is { } selected && _lastSelected is null
            && unit is { } u && u.Slot == selected
            && ctx.UnitName(u) is { } name)
        {
            _say(MenuView.Join(name, Where(s)));
            if (InSight(square) && (square is { Marked: true } || (s.DangerShown && square is { Danger: true })))
                _sound?.Invoke(StepSound.Danger);
            return;
        }
        var (impassable, enemyInRange, marked) = Conditions(ctx, s, units, unit, square);
        _say(Line(ctx, s, unit, square, impassable, enemyInRange, marked, StartWords(ctx, s, unit)));
        var step = StepSound.None;
        // The move sound needs an own unit selected; the danger sound needs a marked square, or
        // the danger display on for a square in sight.
        if (SelectedOwn(ctx, units) is not null && CanMove(square, unit))
            step |= StepSound.Move;
        if (marked is not null || (s.DangerShown && InSight(square) && square is { Danger: true }))
            step |= StepSound.Danger;
        if (step != StepSound.None)
            _sound?.Invoke(step);
    }

    /// <summary>Whether the selected unit can move onto the square. A square held
    /// by a unit is no landing spot unless the range marks it walkable.</summary>
    private static bool CanMove(BattleSquare? square, BattleUnit? unit)
    {
        if (square is null) return false;
        // The low two bits of Range give the reach: 1 is walkable only when empty, 3 is walkable
        // even with a unit there, and anything else is not a landing spot.
        switch (square.Value.Range & 3)
        {
            case 1: return unit is null;
            case 3: return true;
            default: return false;
        }
    }

    /// <summary>In sight; a square that could not be read counts as in sight.</summary>
    private static bool InSight(BattleSquare? square) =>
        square is not { } given || !given.OutOfSight;

    /// <summary>The game’s own word for a square out of sight.</summary>
    private static string? OutOfSightWord(BattleContext ctx)
    {
        if (!ctx.Layout.Texts.TryGetValue("outOfSight", out var at)) return null;
        return ctx.Msg(at);
    }

    /// <summary>Impassable, enemy in range and marked reach for the square. An
    /// enemy is in range only while an own unit is selected.</summary>
    private static (bool impassable, bool enemyInRange, string? marked) Conditions(
        BattleContext ctx, BattleSnapshot s, IReadOnlyList<BattleUnit> units, BattleUnit? unit,
        BattleSquare? square)
    {
        var own = SelectedOwn(ctx, units);
        // Without a selected unit, movement kind 0 is used to judge passability.
        int kind = own is null ? 0 : BattleMap.MoveType(ctx, own.Value) ?? 0;
        bool impassable = square is { } given && !given.OutOfSight
            && BattleMap.Passable(ctx, given.Terrain, kind) == false;
        // Teams 1 and 3 count as enemies here.
        bool enemyInRange = own is not null && unit is { Team: BattleReader.TeamEnemy or BattleReader.TeamNeutral };
        string? marked = square is { Marked: true } && InSight(square)
            ? MarkedReach.Line(ctx, s, units, s.CursorX, s.CursorY) : null;
        return (impassable, enemyInRange, marked);
    }

    /// <summary>The cursor’s square as an information panel: the unit’s buffer,
    /// with an enemy’s threat buffers while no unit is selected; an empty square
    /// gives the threat arcs over it.</summary>
    internal static Panel? Panel(BattleContext ctx, MenuContext mc, BattleSnapshot s)
    {
        var units = BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);
        // With no nameable unit on the square, the panel shows the threat arcs over the square
        // instead.
        if (BattleReader.UnitAt(units, s.CursorX, s.CursorY) is not { } unit
            || ctx.UnitName(unit) is not { } name)
            return InfoBuffers.PanelOf($"arcs:{s.CursorX},{s.CursorY}",
                [.. ThreatReader.ArcBuffers(ctx, s, units, u => Weapon(ctx, mc, u))]);
        var square = BattleReader.Square(ctx.Mem, ctx.Main, ctx.Layout, s, s.CursorX, s.CursorY);
        var (impassable, enemyInRange, marked) = Conditions(ctx, s, units, unit, square);
        var (team, health, terrain, start, movement, danger, effects)
            = Words(ctx, s, unit, square, impassable, enemyInRange, marked,
                StartWords(ctx, s, unit));
        string? personal = unit.Team == BattleReader.TeamPlayer && Roster.Record(ctx, unit.Person) is { } record
            ? Roster.PairWords(ctx, record) : null;
        var statusLines = new List<string?> { team, health };
        statusLines.AddRange(UnitStatus.Described(ctx, unit.Slot));
        statusLines.Add(BarrierWord(ctx, s, unit));
        string?[] lines =
        [
            $"Level {unit.Level}", ctx.ClassName(unit), Weapon(ctx, mc, unit), personal,
            terrain, Where(s), start, movement, danger, effects,
        ];
        statusLines.AddRange(lines);
        // Enemy threat buffers are added only while no unit is selected.
        IEnumerable<InfoBuffer> companions = unit.Team is BattleReader.TeamEnemy or BattleReader.TeamNeutral
            && BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) is null
            ? ThreatReader.EnemyBuffers(ctx, s, units, unit, u => Weapon(ctx, mc, u))
            : Enumerable.Empty<InfoBuffer>();
        return InfoBuffers.PanelOf($"unit:{unit.Slot}:{s.CursorX},{s.CursorY}",
        [InfoBuffers.Of(name, statusLines.ToArray()), .. companions]);
    }

    private static string? Weapon(BattleContext ctx, MenuContext mc, BattleUnit u)
    {
        if (BattleReader.UnitField(ctx.Mem, ctx.Main, ctx.Layout, u.Slot, "equippedWeapon")
                is not { } equipped || equipped == 0 || equipped == 0xFFFF)
            return null;
        var unitLayout = ctx.Layout.UnitRecord;
        // Values from SpellFrom upward are item ids in their own right; smaller values are
        // one-based inventory slots.
        if (unitLayout is not null && equipped >= unitLayout.SpellFrom)
            return ItemBox.Name(mc, (int)equipped);
        var inv = ctx.Layout.Inventory;
        // Slot 1 reads the first inventory record, at offset zero.
        return equipped <= inv.Slots
            && BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, u.Slot) is { } rec
            && mc.U16(rec + inv.Offset + ((ulong)equipped - 1) * inv.Stride) is { } id
                ? ItemBox.Name(mc, id) : null;
    }

    /// <summary>During battle preparation: “Fixed starting position” for a unit
    /// that cannot be moved, “Starting position” for an own unit on a start
    /// square, and “Empty starting position” for a free start square.</summary>
    internal static string? StartWords(BattleContext ctx, BattleSnapshot s, BattleUnit? unit)
    {
        if (!s.Prep) return null;
        var mem = ctx.Mem;
        if (unit is { } u)
        {
            // A fixed unit is reported before its team or start square is checked.
            if (BattleReader.IsFixed(mem, ctx.Main, ctx.Layout, u))
                return "Fixed starting position";
            return u.Team == BattleReader.TeamPlayer
                && BattleReader.StartSquares(mem, ctx.Main, ctx.Layout)
                    .Any(q => q.Slot == u.Slot)
                ? "Starting position" : null;
        }
        return BattleReader.EmptyStarts(mem, ctx.Main, ctx.Layout)
            .Contains((s.CursorX, s.CursorY))
            ? "Empty starting position" : null;
    }

    /// <summary>The terrain under the cursor with its description, or the
    /// out-of-sight word for a hidden square.</summary>
    internal void Describe(BattleContext ctx, BattleSnapshot s)
    {
        if (s is null) return;
        if (BattleReader.Square(ctx.Mem, ctx.Main, ctx.Layout, s, s.CursorX, s.CursorY)
            is not { } square)
            return;
        string? line = square.OutOfSight ? OutOfSightWord(ctx)
            : MenuView.Join(ctx.TerrainName(square.Terrain),
                TerrainInfo.Description(ctx, square.Terrain));
        if (line is not null) _say(line);
    }

    /// <summary>The cursor’s square as one line: the unit, the terrain, the place,
    /// the start word, the target word, movement, danger, terrain effects, then
    /// the unit’s class and pair words.</summary>
    internal static string Line(BattleContext ctx, BattleSnapshot s, BattleUnit? unit,
        BattleSquare? square, bool impassable = false, bool enemyInRange = false,
        string? marked = null, string? start = null)
    {
        string? unitWords = null, className = null, pairWords = null;
        var (team, health, squareWord, startWord, movement, danger, effects) =
            Words(ctx, s, unit, square, impassable, enemyInRange, marked, start);
        if (unit is { } u)
        {
            pairWords = u.Team == BattleReader.TeamPlayer && Roster.Record(ctx, u.Person) is { } rec
                ? Roster.PairWords(ctx, rec) : null;
            className = ctx.ClassName(u);
            unitWords = string.Join(", ", new[] { ctx.UnitName(u), team, health }
                .Concat(UnitStatus.Names(ctx, u.Slot))
                .Append(BarrierWord(ctx, s, u))
                .Where(x => !string.IsNullOrEmpty(x)));
        }
        string? targetWord = square is { Target: true } ? TargetWord : null;
        return MenuView.Join(unitWords, squareWord, Where(s), startWord, targetWord,
            movement, danger, effects, className, pairWords);
    }

    /// <summary>The barrier word when the unit has a barrier on the cursor’s
    /// square.</summary>
    private static string? BarrierWord(BattleContext ctx, BattleSnapshot s, BattleUnit u) =>
        u.BarrierAt(s.CursorX, s.CursorY)
        && ctx.Layout.Texts.TryGetValue("barrier", out var at)
            ? ctx.Msg(at)
            : null;

    /// <summary>The parts the information panel and the spoken line share: team,
    /// health, terrain, start word, movement, danger and terrain effects.</summary>
    private static (string? team, string? health, string? square, string? start,
        string? movement, string? danger, string? effects) Words(BattleContext ctx,
        BattleSnapshot s, BattleUnit? unit, BattleSquare? square, bool impassable,
        bool enemyInRange, string? marked, string? start)
    {
        string? team = null, health = null;
        if (unit is { } u)
        {
            // Health reads as current of maximum, for example "18 of 25", with the bar words after
            // it.
            health = string.Create(CultureInfo.InvariantCulture, $"{u.Hp} of {ctx.MaxHp(u, null)}");
            if (ctx.BarsWords(u) is { } bars)
                health = health + ", " + bars;
            team = ctx.TeamWord(u.Team);
        }
        // A square that could not be read counts as in sight, so it is not hidden.
        bool hidden = !InSight(square);
        string? squareWord = hidden ? OutOfSightWord(ctx)
            : square is { } given ? ctx.TerrainName(given.Terrain) : null;
        string? effects = !hidden && square is { } seen
            ? Sentence(TerrainInfo.Effects(ctx, seen.Terrain)) : null;
        // Only an empty square is called impassable.
        bool blocked = unit is null && impassable;
        string? movement = CanMove(square, unit) ? "Can move"
            : (square?.Range & 3) switch
            {
                1 => enemyInRange ? "In attack range" : null,
                2 => blocked ? "Impassable" : "In attack range",
                _ => blocked ? "Impassable" : null,
            };
        // A marked reach line takes the place of the plain danger word.
        string? danger = marked
            ?? (s.DangerShown && !hidden && square is { Danger: true } ? "Danger" : null);
        return (team, health, squareWord, start, movement, danger, effects);
    }

    /// <summary>
    /// Coordinates are spoken one-based, so square (0, 0) is read as "1, 1".
    /// </summary>
    private static string? Where(BattleSnapshot s) => $"{s.CursorX + 1}, {s.CursorY + 1}";

    private static string? Sentence(string? text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The selected own unit on the map, if any.</summary>
    private static BattleUnit? SelectedOwn(BattleContext ctx, IReadOnlyList<BattleUnit> units)
    {
        if (BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) is not
            { } slot)
            return null;
        foreach (var u in units)
            if (u.Slot == slot && u.OnMap && u.Team == BattleReader.TeamPlayer)
                return u;
        return null;
    }
}
