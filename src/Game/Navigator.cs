using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using FE3HAccess.Voice;
using FE3HAccess.Voice.Audio;

namespace FE3HAccess.Game;

// The battle map's list of things to find: categories of units and squares, each item read with its direction from the cursor.
// Tap once for the direction to the item; tap twice quickly to turn voice guidance toward it on or off.
sealed class Navigator(Action<string> say, Action<string> guide, Func<long> clockMs, Action? edge = null, Action<SoundName>? sound = null)
{
    internal const long DoubleMs = 400;
    internal const int NewBattlePolls = 30;
    internal const int ScanRange = 5;

    readonly Action<string> _say = say;
    readonly Action<string> _guide = guide;
    readonly Action _edge = edge ?? (() => { });
    readonly Action<SoundName> _sound = sound ?? (_ => { });
    readonly Func<long> _clock = clockMs;
    int _category = -1;
    List<int> _items = [];
    int _item;
    bool _guiding;
    int? _guideUnit; // The selected unit whose route the guide follows.
    Pt _lastCursor;
    string? _lastLeg;
    int _outside;
    /// <summary>
    /// This starts far in the past, so the first tap is never taken for a double tap. It is halved
    /// so that subtracting it from the clock cannot overflow.
    /// </summary>
    long _lastP = long.MinValue / 2;
    bool _prep;
    BattleSnapshot? _snap;

    // The categories during a battle.
    static readonly Cat[] Battle =
    [
        new("Enemies", Kind.Units, u => u.Team == BattleReader.TeamEnemy, Reach.Range),
        new("Third Army", Kind.Units, u => u.Team == BattleReader.TeamNeutral, Reach.Range),
        new("Allies", Kind.Units, u => u.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly, Reach.Beside),
        new("Chests", Kind.Chests),
        new("Healing squares", Kind.Healing),
        new("Objects", Kind.Objects),
        new("Target destinations", Kind.Targets),
    ];

    static readonly Cat[] Prep = [new("Starting positions", Kind.StartSquares), .. Battle];

    // The categories a scan reads: all but allies.
    static readonly Cat[] Scanned = Battle.Where(c => c.Name != "Allies").ToArray();

    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    sealed record Cat(string Name, Kind Kind, Func<BattleUnit, bool>? Member = null, Reach Reach = Reach.Range);

    readonly record struct Target(int Slot, int X, int Y, BattleUnit? Unit, int Terrain = -1, Reach Reach = Reach.Range)
    {
        internal string? Label { get; init; }
    }

    enum Kind
    {
        Units,
        StartSquares,
        Chests,
        Healing,
        Objects,
        Targets
    }

    // How an item is reached.
    //   Range:  from anywhere in the unit's attack range.
    //   Beside: from a square next to it.
    //   On:     on the square itself.
    enum Reach
    {
        Range,
        Beside,
        On
    }

    Cat[] Categories => _prep ? Prep : Battle;
    Cat Current => Categories[Math.Max(0, _category)];

    internal const string Nothing = "Nothing to list";

    internal void Reset()
    {
        _category = -1;
        _items = [];
        _item = 0;
        _lastP = long.MinValue / 2;
        _guiding = false;
    }

    internal void CategoryNext(BattleContext ctx, BattleSnapshot s) => Category(ctx, s, 1);
    internal void CategoryPrev(BattleContext ctx, BattleSnapshot s) => Category(ctx, s, -1);
    internal void CategoryFirst(BattleContext ctx, BattleSnapshot s) => Category(ctx, s, 1, fromFirst: true);
    internal void CategoryLast(BattleContext ctx, BattleSnapshot s) => Category(ctx, s, -1, fromFirst: false);
    internal void ItemNext(BattleContext ctx, BattleSnapshot s) => Item(ctx, s, 1);
    internal void ItemPrev(BattleContext ctx, BattleSnapshot s) => Item(ctx, s, -1);
    internal void ItemFirst(BattleContext ctx, BattleSnapshot s) => Jump(ctx, s, first: true);
    internal void ItemLast(BattleContext ctx, BattleSnapshot s) => Jump(ctx, s, first: false);

    // The menu works only in the player's phase.
    static bool Ready([NotNullWhen(true)] BattleSnapshot? s) => s is { Phase: Phase.Map };

    bool Enter([NotNullWhen(true)] BattleSnapshot? s)
    {
        if (!Ready(s))
        {
            return false;
        }

        _snap = s;

        // Switching between preparation and battle starts the menu over.
        if (s.Prep != _prep)
        {
            Reset();
            _prep = s.Prep;
        }

        return true;
    }

    static IReadOnlyList<BattleUnit> Units(BattleContext ctx) => BattleReader.Units(ctx.Mem, ctx.Main, ctx.Layout);

    // The current category's members. Null means their squares cannot be read.
    List<Target>? Members(BattleContext ctx, IReadOnlyList<BattleUnit> units) => Members(ctx, units, Current);

    // A category's members: starting positions, units on the map, or terrain squares.
    List<Target>? Members(BattleContext ctx, IReadOnlyList<BattleUnit> units, Cat cat)
    {
        if (cat.Kind == Kind.StartSquares)
        {
            // Starting squares with no person assigned have no unit, and read as an empty starting
            // position.
            return [.. BattleReader.StartSquares(ctx.Mem, ctx.Main, ctx.Layout).Select(q =>
                new Target(q.Slot, q.X, q.Y, q.Person.HasValue ? UnitIn(units, q.Slot) : null))];
        }
        if (cat.Kind is Kind.Chests or Kind.Healing or Kind.Objects or Kind.Targets)
        {
            return TerrainMembers(ctx, units, cat.Kind);
        }
        // The Member test exists only on unit categories, and only unit categories reach this
        // line.
        return [.. units.Where(u => u.OnMap && cat.Member!(u)).Select(u => new Target(u.Slot, u.X, u.Y, u, -1, cat.Reach))];
    }

    // The squares of a terrain category, read from the terrain grid.
    // Null when the grids could not be read.
    List<Target>? TerrainMembers(BattleContext ctx, IReadOnlyList<BattleUnit> units, Kind kind)
    {
        List<Target> list = [];
        var r = ctx.Layout.Pathfinder;
        // With no pathfinder rules, terrain categories are simply empty and are not treated as
        // unreadable.
        if (r is null)
        {
            return list;
        }

        var snap = _snap;
        var pass = snap is null ? null : BattleReader.GridBytes(ctx.Mem, ctx.Main, ctx.Layout, snap, "terrain");
        if (pass is null)
        {
            return null;
        }

        if (kind == Kind.Targets)
        {
            // The squares the area grid marks as target destinations, reached by standing on them.
            if (r.TargetBit == 0 || !ctx.Layout.Grids.ContainsKey("area"))
            {
                return list;
            }

            var area = BattleReader.GridBytes(ctx.Mem, ctx.Main, ctx.Layout, snap!, "area");
            if (area is null)
            {
                return null;
            }

            for (var i = 0; i < area.Length; i++)
            {
                if ((area[i] & r.TargetBit) != 0)
                {
                    // The grid is stored row by row, so the index splits into a column and a row
                    // by the map width.
                    var x = i % snap!.MapWidth;
                    var y = i / snap.MapWidth;
                    list.Add(new Target(i, x, y, UnitAt(units, x, y), pass[i], Reach.On) { Label = "Target destination" });
                }
            }
            return list;
        }

        // Each terrain value is classified once and reused for every square with that value.
        var rules = new Dictionary<int, Reach?>();
        for (var i = 0; i < pass.Length; i++)
        {
            var f = pass[i];
            if (!rules.TryGetValue(f, out var reach))
            {
                rules[f] = reach = Classify(ctx, r, kind, f);
            }

            if (reach is { } given)
            {
                var x = i % snap!.MapWidth;
                var y = i / snap.MapWidth;
                list.Add(new Target(i, x, y, UnitAt(units, x, y), f, given));
            }
        }

        return list;
    }

    // How a kind of terrain is reached for a terrain category: null when it is not a member.
    static Reach? Classify(BattleContext ctx, PathfinderRule r, Kind kind, int terrain) => kind switch
    {
        Kind.Chests => r.Chests.Contains(terrain) ? Reach.Beside : null,
        Kind.Healing => BattleMap.TableField(ctx, "terrainData", terrain, "heal") is > 0 ? Reach.On : null,
        // Objects the rules list are reached on or beside them; other terrain with wall hit points is attacked from range.
        Kind.Objects => r.Objects.Contains(terrain) ? (r.OnSquare.Contains(terrain) ? Reach.On : Reach.Beside)
          : BattleMap.TableField(ctx, "terrainData", terrain, "wallHp") is > 0 ? Reach.Range
          : null,
        _ => null,
    };

    // The unit covering a square, and the unit in a slot, both on the map.
    static BattleUnit? UnitAt(IReadOnlyList<BattleUnit> units, int x, int y)
    {
        foreach (var u in units)
        {
            if (u.OnMap && u.Covers(x, y))
            {
                return u;
            }
        }
        return null;
    }

    static BattleUnit? UnitIn(IReadOnlyList<BattleUnit> units, int slot)
    {
        foreach (var u in units)
        {
            if (u.Slot == slot && u.OnMap)
            {
                return u;
            }
        }
        return null;
    }

    Target? Item(BattleContext ctx, IReadOnlyList<BattleUnit> units, int slot)
    {
        foreach (var t in Members(ctx, units) ?? [])
        {
            if (t.Slot == slot)
            {
                return t;
            }
        }
        return null;
    }

    string Empty() => "No " + Current.Name.ToLowerInvariant();

    static string Name(BattleContext ctx, Target t) => t.Label
        ?? (t.Terrain >= 0
            ? ctx.TerrainName(t.Terrain) ?? "Square"
            : t.Unit is { } u ? ctx.UnitName(u) ?? "Target" : "Empty starting position");
    static string There(Target t) => t.Reach switch { Reach.On => "On it now", Reach.Beside => t.Terrain < 0 ? "Next to them now" : "Next to it now", _ => "In range now" };

    // Moves to another category, wrapping around, and reads its count and nearest item.
    void Category(BattleContext ctx, BattleSnapshot s, int dir, bool? fromFirst = null)
    {
        if (!Enter(s))
        {
            return;
        }

        var n = Categories.Length;
        // With fromFirst set, the wrap is ignored and the menu goes to one end. Outside a category
        // (-1), the step starts at the end the move heads toward. The double modulo keeps the
        // index in range for a step of -1: from 0 with 7 categories, ((0 - 1) % 7 + 7) % 7 is 6.
        var index = fromFirst is { } f ? f ? 0 : n - 1 : _category < 0 ? (dir > 0 ? 0 : n - 1) : ((_category + dir) % n + n) % n;
        var units = Units(ctx);
        // Categories with nothing in them are skipped.
        if (!PickWithItems(ctx, units, s, index, dir) || Item(ctx, units, _items[0]) is not { } t)
        {
            _say(Nothing);
            return;
        }
        _sound(SoundName.Category);
        _say(MenuView.Join(new[] { string.Create(C, $"{Current.Name}, {_items.Count}"), ItemLine(ctx, s, t) }));
    }

    // The first category from start, in the direction of travel, that has members.
    bool PickWithItems(BattleContext ctx, IReadOnlyList<BattleUnit> units, BattleSnapshot s, int start, int dir)
    {
        var n = Categories.Length;
        for (var step = 0; step < n; step++)
        {
            // Each step walks in the direction of travel and wraps, so at most every category is
            // tried once before giving up.
            _category = ((start + dir * step) % n + n) % n;
            Pick(ctx, units, s);
            if (_items.Count > 0)
            {
                return true;
            }
        }

        // When nothing has members the menu leaves the categories altogether, so the next category
        // move starts again from an end.
        _category = -1;
        _items = [];
        return false;
    }

    // The category's members, nearest to the cursor first.
    void Pick(BattleContext ctx, IReadOnlyList<BattleUnit> units, BattleSnapshot s)
    {
        // Items are sorted by steps across and down from the cursor. For example, an item at (3,
        // 5) with the cursor at (1, 1) is 6 away.
        _items = [.. (Members(ctx, units) ?? []).OrderBy(t => Math.Abs(t.X - s.CursorX) + Math.Abs(t.Y - s.CursorY)).Select(t => t.Slot)];
        _item = 0;
        _guiding = false;
    }

    // The list read again, since it changes during the battle. Kept entries keep their order, new ones join at the end, and the current entry stays where it is still listed.
    // Null when the category cannot be listed any more.
    (bool gone, int near, bool empty)? Refresh(BattleContext ctx, IReadOnlyList<BattleUnit> units)
    {
        if (Members(ctx, units) is not { } now)
        {
            return null;
        }

        var slots = now.Select(t => t.Slot).ToList();
        // The entry the menu was on, or null when the index is past the end of the list.
        var was = _item < _items.Count ? _items[_item] : (int?)null;
        // How many kept entries come before the current one. A vanished entry is replaced by the
        // entry that now sits where it was.
        var near = _items.Take(_item).Count(slots.Contains);
        var kept = _items.Where(slots.Contains).ToList();
        // New members go after the kept ones, so the list keeps the order it was read in.
        kept.AddRange(slots.Where(m => !kept.Contains(m)));
        _items = kept;
        var gone = was is { } w && !slots.Contains(w);
        // With 3 entries, if the entry at index 2 vanishes and both earlier ones stay, near is 2.
        // Min(2, 1) then puts the menu on the last entry left.
        _item = _items.Count == 0 ? 0 : !gone ? was is { } w2 ? _items.IndexOf(w2) : 0 : Math.Min(near, _items.Count - 1);
        // The third value is true when the menu was on no entry, which happens only when the list
        // was empty.
        return (gone, near, was is null);
    }

    // The item the menu is on. Outside a category, the first category with members is entered.
    Target? CurrentItem(BattleContext ctx, IReadOnlyList<BattleUnit> units, BattleSnapshot s)
    {
        if (_category < 0)
        {
            if (!PickWithItems(ctx, units, s, 0, 1))
            {
                return null;
            }
        }
        else if (Refresh(ctx, units) is null)
        {
            return null;
        }

        return _items.Count == 0 ? null : Item(ctx, units, _items[_item]);
    }

    // Whether the current category's squares cannot be read right now.
    bool Unreadable(BattleContext ctx, IReadOnlyList<BattleUnit> units) => _category >= 0 && Members(ctx, units) is null;
    string NoItems() => _category >= 0 ? Empty() : Nothing;

    void Item(BattleContext ctx, BattleSnapshot s, int dir)
    {
        if (!Enter(s))
        {
            return;
        }

        var units = Units(ctx);
        if (_category < 0)
        {
            if (CurrentItem(ctx, units, s) is { } item)
            {
                ItemSaid(Picked(ctx, s, item));
            }
            else
            {
                _say(NoItems());
            }
            return;
        }
        if (Refresh(ctx, units) is not (var gone, var near, var empty))
        {
            return;
        }
        if (_items.Count == 0)
        {
            _say(Empty());
            return;
        }

        // From an empty list, start at the end the move goes toward; from a vanished item, move on from where it was.
        var i = empty ? (dir > 0 ? 0 : _items.Count - 1)
          : gone ? (dir > 0 ? near : near - 1)
          : _item + dir;
        // Only a plain move off either end counts as the edge. After a list refresh the clamp
        // below keeps the index in range instead.
        if (!gone && !empty && (i < 0 || i >= _items.Count))
        {
            _edge();
            return;
        }

        _item = Math.Clamp(i, 0, _items.Count - 1);
        _guiding = false;
        if (Item(ctx, units, _items[_item]) is { } t)
        {
            ItemSaid(ItemLine(ctx, s, t));
        }
    }

    // An item's sound and announcement.
    void ItemSaid(string line)
    {
        _sound(SoundName.Item);
        _say(line);
    }

    void Jump(BattleContext ctx, BattleSnapshot s, bool first)
    {
        if (!Enter(s))
        {
            return;
        }

        var units = Units(ctx);
        // Jumping from outside a category enters one: announce the item with the category line.
        var opening = _category < 0;
        if (CurrentItem(ctx, units, s) is not { } now)
        {
            if (!Unreadable(ctx, units))
            {
                _say(NoItems());
            }
            return;
        }

        _item = first ? 0 : _items.Count - 1;
        _guiding = false;
        if (Item(ctx, units, _items[_item]) is { } t)
        {
            ItemSaid(opening ? Picked(ctx, s, t) : ItemLine(ctx, s, t));
        }
    }

    // What a category line reads in full: "Category, count", then the item.
    string Picked(BattleContext ctx, BattleSnapshot s, Target t) => _category < 0 ? ItemLine(ctx, s, t) : MenuView.Join(new[] { string.Create(C, $"{Current.Name}, {_items.Count}"), ItemLine(ctx, s, t) });

    // What is there, and how far away it is.
    static string ItemLine(BattleContext ctx, BattleSnapshot s, Target t)
    {
        var what = Name(ctx, t);
        if (t.Terrain >= 0)
        {
            if (t.Unit is { } owner && ctx.UnitName(owner) is { } who)
            {
                what += ", " + who;
            }
        }
        else if (t.Unit is { } u)
        {
            what = string.Join(", ", new[] { ctx.UnitName(u), ctx.TeamWord(u.Team), string.Create(C, $"{u.Hp} of {ctx.MaxHp(u)}"), ctx.ClassName(u) }.Where(p => !string.IsNullOrEmpty(p)));
        }
        return MenuView.Join(new[] { what, Say(ctx, Pathfinder.Straight(new Pt(s.CursorX, s.CursorY), new Pt(t.X, t.Y))) });
    }

    // The legs as words, in the camera's directions.
    static string Say(BattleContext ctx, IReadOnlyList<Leg> legs) => Pathfinder.Say(legs, BattleCamera.QuarterOf(ctx));

    // Everything within a range of the cursor, nearest first, ties by category then reading order; of the target destinations only the nearest.
    internal void Scan(BattleContext ctx, BattleSnapshot s, int range = ScanRange)
    {
        if (!Enter(s))
        {
            return;
        }

        var units = Units(ctx);
        List<(int dist, int cat, Target t)> found = [];
        foreach (var (cat, c) in Scanned.Select((c, i) => (i, c)))
        {
            if (Members(ctx, units, c) is not { } list)
            {
                // If any category cannot be read, the scan says nothing, rather than give a
                // partial count.
                return;
            }

            // The square around the cursor gives the range, then items are ordered by step
            // distance, so corner squares up to twice the range away are included.
            var here = list.Where(t => Math.Abs(t.X - s.CursorX) <= range && Math.Abs(t.Y - s.CursorY) <= range)
              .Select(t => (dist: Math.Abs(t.X - s.CursorX) + Math.Abs(t.Y - s.CursorY), cat, t))
              .OrderBy(f => f.dist);
            // Of the target destinations only the nearest is kept, so a large target area does not
            // flood the scan.
            found.AddRange(c.Kind == Kind.Targets ? here.Take(1) : here);
        }

        var d = range == 1 ? "square" : "squares";
        if (found.Count == 0)
        {
            _say("Nothing within " + range + " " + d + ".");
            return;
        }

        _say(found.Count + " within " + range + " " + d + ". "
            + string.Join(". ", found.OrderBy(f => f.dist).ThenBy(f => f.cat).ThenBy(f => f.t.Y).ThenBy(f => f.t.X).Select(f =>
                (f.t.Unit is { } u && f.t.Terrain < 0 ? ctx.UnitName(u) ?? "Unit" : Name(ctx, f.t)) + ", "
                + Say(ctx, Pathfinder.Straight(new Pt(s.CursorX, s.CursorY), new Pt(f.t.X, f.t.Y))))) + ".");
    }

    BattleUnit? Selected(BattleContext ctx, IReadOnlyList<BattleUnit> units)
        => !_prep && BattleReader.SelectedSlot(ctx.Mem, ctx.Main, ctx.Layout) is { } slot
           && UnitIn(units, slot) is { } u && u.Team == BattleReader.TeamPlayer
           ? u : null;

    // A single tap reads the item's name and direction. Two taps within the double-tap time turn guidance toward it on or off.
    internal void Distance(BattleContext ctx, BattleSnapshot s)
    {
        if (!Enter(s))
        {
            return;
        }

        var n = _clock();
        // The second tap is measured from the first. Resetting _lastP after a double tap means a
        // third quick tap counts as a single tap again, not as another toggle.
        var turn = n - _lastP <= DoubleMs;
        _lastP = turn ? long.MinValue / 2 : n;

        var units = Units(ctx);
        if (CurrentItem(ctx, units, s) is not { } t)
        {
            if (!Unreadable(ctx, units))
            {
                _guiding = false;
                _say(NoItems());
            }
            return;
        }

        if (!turn)
        {
            _say(Name(ctx, t) + ": " + Say(ctx, Pathfinder.Straight(new Pt(s.CursorX, s.CursorY), new Pt(t.X, t.Y))));
            return;
        }

        // The selected unit is never the square to walk to.
        if (IsSelected(ctx, units, t))
        {
            _guiding = false;
            _say(Name(ctx, t) + ": selected");
            return;
        }

        _guiding = !_guiding;
        if (!_guiding)
        {
            _say("Guidance off");
            return;
        }

        // The unit is fixed when guidance starts. Later changes of selection do not change whose
        // route is followed.
        _guideUnit = Selected(ctx, units)?.Slot;
        _lastCursor = new Pt(s.CursorX, s.CursorY);
        // Clearing the last leg makes the first guide line always speak.
        _lastLeg = null;
        Guide(ctx, s, units, t, _say);
    }

    // The selected unit's whole way to the item, read turn by turn.
    internal void FullPath(BattleContext ctx, BattleSnapshot s)
    {
        if (!Enter(s))
        {
            return;
        }

        var units = Units(ctx);
        if (CurrentItem(ctx, units, s) is not { } t)
        {
            if (!Unreadable(ctx, units))
            {
                _say(NoItems());
            }
            return;
        }

        if (IsSelected(ctx, units, t))
        {
            _say(Name(ctx, t) + ": selected");
            return;
        }
        if (Selected(ctx, units) is not { } unit)
        {
            _say(Name(ctx, t) + ": " + Say(ctx, Pathfinder.Straight(new Pt(s.CursorX, s.CursorY), new Pt(t.X, t.Y))));
            return;
        }

        if (RouteFor(ctx, s, units, unit, t) is not { } route)
        {
            _say(NoRoute(ctx, s, units, unit, t));
            return;
        }

        var sentences = new List<string>();
        var from = 0;
        for (var i = 0; i < route.TurnEnds.Count; i++)
        {
            // Turn numbers count from 1, so the third turn is read as "Turn 3".
            var which = i switch { 0 => "This turn", 1 => "Next turn", _ => string.Create(C, $"Turn {i + 1}") };
            sentences.Add(which + ": " + Say(ctx, Pathfinder.Legs(route.Path, from, route.TurnEnds[i])));
            from = route.TurnEnds[i];
        }
        // A route with no turn ends means the unit can already reach the item from where it
        // stands.
        _say(sentences.Count == 0 ? There(t) : string.Join(". ", sentences));
    }

    // Polled with the current battle state. Outside a battle for long enough, the menu starts over; in a battle, an active guide speaks again whenever the cursor moves.
    internal void Follow(BattleContext ctx, BattleSnapshot? s)
    {
        if (s is null)
        {
            // This counts only up to NewBattlePolls, so the reset runs once per stay outside a
            // battle and the counter cannot overflow.
            if (_outside < NewBattlePolls && ++_outside == NewBattlePolls)
            {
                Reset();
            }
            return;
        }

        _outside = 0;
        _snap = s;
        if (!_guiding)
        {
            return;
        }
        // Guidance stops when the enemy phase starts or when preparation turns into battle,
        // because the listed items would no longer match.
        if (!Ready(s) || s.Prep != _prep)
        {
            _guiding = false;
            return;
        }

        var at = new Pt(s.CursorX, s.CursorY);
        // Polls where the cursor did not move say nothing, so the voice is not repeated.
        if (at == _lastCursor)
        {
            return;
        }

        var units = Units(ctx);
        // Grids that cannot be read now: the next movement tries again.
        if (Unreadable(ctx, units))
        {
            return;
        }

        // This is stored before the item is looked up, so a missing item turns guidance off only
        // once.
        _lastCursor = at;
        if (_item >= _items.Count || Item(ctx, units, _items[_item]) is not { } t)
        {
            _guiding = false;
            _guide("Guidance off");
            return;
        }
        Guide(ctx, s, units, t, _guide);
    }

    // The next leg toward the item. With a selected unit, the guide heads for the end of its first turn on its route; otherwise straight for the item. A leg is said only when its direction changes.
    void Guide(BattleContext ctx, BattleSnapshot s, IReadOnlyList<BattleUnit> units, Target t, Action<string> say)
    {
        var at = new Pt(s.CursorX, s.CursorY);
        IReadOnlyList<Leg> legs;
        var stop = "Arrived";
        if (_guideUnit is { } slot && UnitIn(units, slot) is { } unit && BattleMap.Grid(ctx, s, unit, units) is { } grid)
        {
            var route = RouteFor(ctx, s, units, unit, t, grid);
            // No route at all, or a route with no turns, means the unit is already where the item
            // can be reached.
            if (route is not { TurnEnds.Count: > 0 })
            {
                _guiding = false;
                say(route is null ? NoRoute(ctx, s, units, unit, t) : There(t));
                return;
            }
            var turn = route.Path[route.TurnEnds[0]];
            // More turns to go: the first stop is where this turn ends.
            if (route.TurnEnds.Count > 1)
            {
                stop = "This turn's stop";
            }
            // The way from the cursor to the turn's stop, or a straight line where none is found.
            var there = at == turn ? null : Pathfinder.Find(grid, at, new HashSet<Pt> { turn }, 536870911, _lastLeg);
            legs = there is null ? Pathfinder.Straight(at, turn) : Pathfinder.Legs(there.Path, 0, -1);
        }
        else
        {
            legs = Pathfinder.Straight(at, new Pt(t.X, t.Y));
        }

        if (legs.Count == 0)
        {
            _guiding = false;
            _sound(SoundName.Arrival);
            say(stop);
            return;
        }

        // Nothing new while the first leg keeps its direction.
        if (legs[0].Dir == _lastLeg)
        {
            return;
        }

        _lastLeg = legs[0].Dir;
        _sound(SoundName.Turn);
        say(Say(ctx, new[] { legs[0] }));
    }

    // Whether the item is the selected unit.
    bool IsSelected(BattleContext ctx, IReadOnlyList<BattleUnit> units, Target t) => t is { Terrain: < 0, Unit: { } u } && Selected(ctx, units) is { } s && s.Slot == u.Slot;

    // Why there is no route: the units of the other side standing in the way, found by routing through them.
    static string NoRoute(BattleContext ctx, BattleSnapshot s, IReadOnlyList<BattleUnit> units, BattleUnit unit, Target t)
    {
        if (BattleMap.Grid(ctx, s, unit, units) is not { } grid)
        {
            return "No route";
        }
        var mine = unit.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly;
        // Only units of the other side can block the way. The target unit itself is left out, so
        // it is never named as standing in the way.
        var blockers = units.Where(u => u.OnMap && (u.Team is BattleReader.TeamPlayer or BattleReader.TeamAlly) != mine && (t.Unit is not { } target || target.Slot != u.Slot)).ToList();
        foreach (var b in blockers)
        {
            for (var dy = 0; dy < b.Size; dy++)
            {
                for (var dx = 0; dx < b.Size; dx++)
                {
                    if (grid.Inside(new Pt(b.X + dx, b.Y + dy)))
                    {
                        // Opening the blockers' squares on the unit's own grid lets the route pass
                        // through them, so the units crossed can be named.
                        grid.Blocked[b.X + dx, b.Y + dy] = false;
                    }
                }
            }
        }

        if (RouteFor(ctx, s, units, unit, t, grid) is not { } route)
        {
            return "No route";
        }
        List<BattleUnit> crossed = [];
        foreach (var p in route.Path)
        {
            foreach (var b in blockers)
            {
                if (b.Covers(p.X, p.Y) && !crossed.Exists(c => c.Slot == b.Slot))
                {
                    crossed.Add(b);
                }
            }
        }
        // Coordinates are read out counting from 1.
        var named = crossed.Select(b => UnitLabel.Of(ctx, b, units, b.X, b.Y, false) is { } w ? string.Create(C, $"{w} at {b.X + 1}, {b.Y + 1}") : null).OfType<string>().ToList();
        if (named.Count == 0)
        {
            return "No route";
        }
        var which = named.Count == 1 ? named[0] : string.Join(", ", named.Take(named.Count - 1)) + " and " + named[^1];
        return "No route. " + which + " " + (named.Count == 1 ? "blocks" : "block") + " the way.";
    }

    // The unit's route to the squares the item is reached from.
    static Route? RouteFor(BattleContext ctx, BattleSnapshot s, IReadOnlyList<BattleUnit> units, BattleUnit unit, Target target, PathGrid? grid = null)
    {
        if ((grid ?? BattleMap.Grid(ctx, s, unit, units)) is not { } g)
        {
            return null;
        }
        var sq = new Pt(target.X, target.Y);
        IReadOnlySet<Pt> atk;
        switch (target.Reach)
        {
            case Reach.Beside:
                // Beside means a distance of exactly 1 from any square the target covers. Large
                // units take their size into account.
                atk = Pathfinder.AttackSquares(g, sq, 1, 1, target.Unit?.Size ?? 1); break;
            case Reach.On:
                // An On square counts only when it is inside the grid, can be entered and is not
                // blocked. Otherwise the set is empty and Find returns no route.
                atk = g.Inside(sq) && g.Cost[sq.X, sq.Y] >= 0 && !g.Blocked[sq.X, sq.Y] ? new HashSet<Pt> { sq } : new HashSet<Pt>();
                break;
            default:
                var (min, max) = BattleMap.Range(ctx, unit);
                atk = Pathfinder.AttackSquares(g, sq, min, max, target.Unit?.Size ?? 1); break;
        }
        return Pathfinder.Find(g, new Pt(unit.X, unit.Y), atk, BattleMap.Move(ctx, unit));
    }
}
