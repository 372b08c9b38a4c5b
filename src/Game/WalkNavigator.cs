/*
 * Keeps a cursor over six lists of members taken from a WalkView snapshot, each sorted by crowd
 * group and then by straight distance, and speaks the selected row. Choosing a member starts
 * guidance. Plan builds a RouteLine from the fine grid router when the view has a fine grid, or
 * else from the cell router's waypoints, and StartGuide installs that route. Follow runs each
 * poll: it re-finds a moving target, advances progress along the route, replans when needed and
 * drives either the distance beacon or the turn beacon. Caches for the distance field, the blocked
 * pass map and the fine route are keyed on their inputs, so a repeated call with unchanged inputs
 * reuses the earlier work.
 */
using System.Globalization;
using FE3HAccess.Voice.Audio;
namespace FE3HAccess.Game;

// Lists -- Places/People/Quests/Objects/Items/Exits, each sorted nearest-first
// from wherever the player stands, and guiding to the chosen member along a
// planned route with a beacon or spoken turns.
internal sealed class WalkNavigator
{
    /// <summary>
    /// Formats every spoken number the same way whatever the system culture is.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>
    /// The order must match the From enum, because a category index is cast straight to From.
    /// </summary>
    static readonly string[] Categories = ["Places", "People", "Quests", "Objects", "Items", "Exits"];

    readonly Action<string> _say, _guide;
    readonly Action _edge;
    readonly Action<SoundName> _sound;
    readonly Action<WalkPlace> _selected;
    readonly Func<long> _clock;
    /// <summary>
    /// Holds the Places list that was current at the last pick. Stale compares it by reference, so
    /// any new Places list forces a fresh pick.
    /// </summary>
    IReadOnlyList<WalkPlace>? _pickedFrom;
    int _category = -1; // index into Categories while listing, -1 when idle
    /// <summary>
    /// Rows are (Record, Name) keys rather than places. Now resolves the key under the cursor
    /// against the latest members.
    /// </summary>
    List<(int Record, string Name)> _items = [];
    int _item;
    bool _picked;
    // The player's distance field, kept while the target cell and pass map stay the same.
    int[]? _field;
    /// <summary>
    /// The target cell the cached field was built for. Together with the pass map reference, it
    /// decides whether Field can reuse _field.
    /// </summary>
    int _fieldCell = -1;
    bool[]? _fieldPass;
    // Each listed member's group: 0 not in a crowd, 1 a crowd that talks, 2 a silent crowd.
    Dictionary<(int Record, string Name), int> _groups = [];
    /// <summary>
    /// Counts consecutive polls with no view. Reset runs when the count reaches ForgetPolls.
    /// </summary>
    int _outside;

    internal const int ForgetPolls = 30;
    /// <summary>
    /// Border exits take 1000 plus their section index and stairs take 2000 plus their stair
    /// record. These keys stay apart from each other while section indices stay below 1000.
    /// </summary>
    const int BorderRecord = 1000, StairRecord = 2000;

    // How close counts as arrived, in map units.
    internal const double PersonReach = 120, ObjectReach = 160, PlaceReach = 200, ItemReach = 200;
    /// <summary>
    /// OffRoute is the distance from the route that triggers a replan. Moved is how far the
    /// target's point may drift from the route's end before a replan.
    /// </summary>
    const double OffRoute = 300, Moved = 300;
    /// <summary>
    /// Minimum time between replans, in clock milliseconds. A moving target may replan sooner than
    /// an off-route player.
    /// </summary>
    const long ReplanMs = 2500, FollowReplanMs = 1500;

    readonly IBeacon? _beacon;
    internal float BeaconVolume { get; set; }

    readonly IBeacon? _turnBeacon;
    internal float TurnVolume { get; set; }

    WalkPlace? _target;
    /// <summary>
    /// The category guidance started from. Follow uses it to decide whether to look the target up
    /// again among people or items on each poll.
    /// </summary>
    From _targetFrom;
    RouteLine? _route;
    /// <summary>
    /// Distance reached along _route. Follow only ever raises it until a new route resets it to 0.
    /// </summary>
    double _progress;
    long _lastPlan;
    /// <summary>
    /// Set once the beacons have been quieted, so Follow quiets them only once per pause.
    /// </summary>
    bool _quiet;
    /// <summary>
    /// The map guidance started on. Follow ends the route when the view reports a different map.
    /// </summary>
    int _planMap = -1;
    /// <summary>
    /// Cells taken out of the pass map after blocked reports. _blockedPoints holds the matching
    /// squares for the fine grid, and the three fields after them cache the resulting pass map.
    /// </summary>
    readonly HashSet<int> _blocked = [];
    readonly List<(double X, double Z, double Half)> _blockedPoints = [];
    bool[]? _blockedPass;
    bool[]? _blockedFrom;
    int _blockedCount;

    /// <summary>
    /// Optional callbacks are replaced with no-ops, so later code calls them without null checks.
    /// </summary>
    internal WalkNavigator(Action<string> say, Action<string> guide, Func<long> clockMs, Action? edge = null,
        Action<SoundName>? sound = null, IBeacon? beacon = null, float beaconVolume = 1f,
        Action<WalkPlace>? selected = null, IBeacon? turnBeacon = null, float turnVolume = 1f)
    {
        _turnBeacon = turnBeacon;
        TurnVolume = turnVolume;
        _selected = selected ?? (_ => { });
        _say = say;
        _guide = guide;
        _clock = clockMs;
        _edge = edge ?? (() => { });
        _sound = sound ?? (_ => { });
        _beacon = beacon;
        BeaconVolume = beaconVolume;
    }

    // Leaving the game: no category, no positions.
    internal void Reset()
    {
        // Also ends any guidance and drops the cached field, so nothing from the previous session
        // survives.
        _category = -1;
        _items = [];
        _item = 0;
        _picked = false;
        StopGuide();
        _outside = 0;
        _field = null;
    }

    internal void CategoryNext(WalkView? v) => Category(v, 1);
    internal void CategoryPrev(WalkView? v) => Category(v, -1);
    /// <summary>
    /// First and Last start the category search at an end of the list and walk inward past empty
    /// categories.
    /// </summary>
    internal void CategoryFirst(WalkView? v) => Category(v, 1, fromFirst: true);
    internal void CategoryLast(WalkView? v) => Category(v, -1, fromFirst: false);

    internal void ItemNext(WalkView? v) => Item(v, 1);
    internal void ItemPrev(WalkView? v) => Item(v, -1);
    internal void ItemFirst(WalkView? v) => Jump(v, true);
    internal void ItemLast(WalkView? v) => Jump(v, false);

    /// <summary>
    /// Idle (-1) reads as 0, so Members and Empty fall back to Places when nothing has been picked.
    /// </summary>
    int Cat => Math.Max(0, _category);

    /// <summary>
    /// Quests draws on every person and item in the view that has a quest, without any section
    /// filter.
    /// </summary>
    IReadOnlyList<WalkPlace> Members(WalkView v) => (From)Cat switch
    {
        From.People => PeopleHere(v),
        From.Quests => v.People.Concat(v.Items).Where(p => p.Quest != null).ToList(),
        From.Objects => InSection(v, v.Objects),
        From.Items => ItemsHere(v),
        From.Exits => Exits(v),
        _ => InSection(v, v.Places),
    };

    static IReadOnlyList<WalkPlace> InSection(WalkView v, IReadOnlyList<WalkPlace> all)
    {
        // When there is no section map or the player's section is unknown (-1), every member is
        // kept.
        int here = v.Section;
        var sv = v.Sections;
        if (sv != null && here >= 0) return all.Where(p => sv.At(p.Cell) == here).ToList();
        return all;
    }

    // People in this section, and those who live here but stand elsewhere.
    static IReadOnlyList<WalkPlace> PeopleHere(WalkView v)
    {
        int here = v.Section;
        var sv = v.Sections;
        if (sv != null && here >= 0) return v.People.Where(p => sv.At(p.Cell) == here || p.Home == here).ToList();
        return v.People;
    }

    // The section a person of this section currently stands in, when it is another one.
    static string? Elsewhere(WalkView v, WalkPlace p)
    {
        // Only people whose home is the player's current section are reported as standing
        // elsewhere.
        if (p.Home >= 0 && p.Home == v.Section && v.Sections is { } sv)
        {
            int at = sv.At(p.Cell);
            if (at >= 0 && at != p.Home) return sv.Names[at];
        }
        return null;
    }

    /// <summary>
    /// Unlike InSection, an unknown player section gives an empty list whenever a section map
    /// exists.
    /// </summary>
    internal static IReadOnlyList<WalkPlace> ItemsHere(WalkView v)
    {
        var sv = v.Sections;
        if (sv == null) return v.Items;
        int here = v.Section;
        if (here >= 0) return v.Items.Where(p => sv.At(p.Cell) == here).ToList();
        return [];
    }

    // The nearest walkable border cell into each neighbouring section, found by
    // a walk through this section, plus the stairs that start in it.
    static IReadOnlyList<WalkPlace> Exits(WalkView v)
    {
        // Breadth-first walk over the walkable cells of this section, starting from the player's
        // cell. Each step into another section is a border candidate, and the shortest one per
        // section is kept. On a tie, the first one found wins, because the comparison is strict.
        var sv = v.Sections;
        if (sv == null || v.Section < 0 || StartCell(v) is not { } start) return [];
        int w = v.S.Width, h = v.S.Height, here = v.Section;
        // Only cells of this section get a distance and a queue entry, so the walk never continues
        // past the border.
        var dist = new Dictionary<int, int> { [start] = 0 };
        var best = new Dictionary<int, (int Cell, int Dist)>();
        var queue = new Queue<int>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            int cell = queue.Dequeue();
            int x = cell % w, z = cell / w;
            foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= w || nz >= h) continue;
                int next = nz * w + nx;
                if (!v.Pass[next]) continue;
                int section = sv.At(next);
                if (section == here)
                {
                    // TryAdd lets each cell enter the queue once. Cells are therefore dequeued in
                    // order of step count, which makes dist the shortest walk.
                    if (dist.TryAdd(next, dist[cell] + 1)) queue.Enqueue(next);
                }
                else if (section >= 0 && (!best.TryGetValue(section, out var b) || dist[cell] + 1 < b.Dist))
                    best[section] = (next, dist[cell] + 1);
            }
        }
        // For example, section 3 becomes record 1003, named "To " followed by section 3's name.
        var exits = best.Select(kv => new WalkPlace(BorderRecord + kv.Key, "To " + sv.Names[kv.Key], kv.Value.Cell)
            { Kind = WalkKind.Exit, Section = kv.Key }).ToList();
        // A stair starting here that lands in another section is an exit to that section. A named
        // stair landing in this same section is listed under its own name, and only when the walk
        // reached its cell.
        foreach (var s in v.Stairs)
        {
            if (sv.At(s.Cell) != here) continue;
            int landing = sv.At(s.Landing);
            if (landing < 0) continue;
            if (landing != here)
                exits.Add(new WalkPlace(StairRecord + s.Record, "To " + sv.Names[landing], s.Cell)
                    { Kind = WalkKind.Stair, X = s.X, Z = s.Z, Spot = s.Record, Section = landing });
            else if (s.Name != null && dist.ContainsKey(s.Cell))
                exits.Add(new WalkPlace(StairRecord + s.Record, s.Name, s.Cell)
                    { Kind = WalkKind.Stair, X = s.X, Z = s.Z, Spot = s.Record });
        }
        return exits;
    }

    /// <summary>
    /// For example "No people" when the People category is empty.
    /// </summary>
    string Empty() => "No " + Categories[Cat].ToLowerInvariant();

    // Empty categories are skipped in the stepping direction.
    void Category(WalkView? v, int dir, bool? fromFirst = null)
    {
        if (v == null) return;
        int count = Categories.Length;
        // An explicit first or last starts at index 0 or 5. Otherwise the search steps from the
        // current category with wraparound, so 5 forward gives (6 % 6 + 6) % 6 = 0. From idle it
        // starts at 0 going forward or 5 going back.
        var start = fromFirst.HasValue
            ? (fromFirst.Value ? 0 : count - 1)
            : _category >= 0 ? ((_category + dir) % count + count) % count
            : dir > 0 ? 0 : count - 1;
        // Now can still be null even when rows exist, if the member under the cursor is no longer
        // among the latest members.
        if (!PickWithItems(v, start, dir) || Now(v) is not { } p)
        {
            _say("Nothing to list");
            return;
        }
        _sound(SoundName.Category);
        // For example "Places, 3. " followed by the first row's line.
        _say(string.Create(C, $"{Categories[Cat]}, {_items.Count}. {Line(v, p)}"));
        Selected(p);
    }

    // Walks from `start` in `dir` until a category has members; none found
    // leaves no category picked.
    bool PickWithItems(WalkView v, int start, int dir)
    {
        int count = Categories.Length;
        // Each of the six categories is tried at most once.
        for (int i = 0; i < count; i++)
        {
            // Adding count before the second modulo keeps backward steps in range. Start 0 with
            // dir -1 and i 1 gives (-1 % 6 + 6) % 6 = 5.
            _category = ((start + dir * i) % count + count) % count;
            Pick(v);
            if (_items.Count > 0) return true;
        }
        _category = -1;
        _picked = false;
        _items = [];
        return false;
    }

    string NoItems() => _category >= 0 ? Empty() : "Nothing to list";

    /// <summary>
    /// A member's identity is its record together with its name, so the same record under a new
    /// name counts as a different member.
    /// </summary>
    static (int Record, string Name) Key(WalkPlace p) => (p.Record, p.Name);

    // The member keys of the active category, by group, then nearest first.
    List<(int Record, string Name)> Nearest(WalkView v)
    {
        // OrderBy is stable: group 0 rows come first, then talking crowds, then silent crowds,
        // each group ordered by straight distance.
        return Members(v).OrderBy(Group).ThenBy(p => Straight(v, p)).Select(Key).ToList();
    }

    static int Group(WalkPlace p)
    {
        if (!p.Crowd) return 0;
        return p.Talks ? 1 : 2;
    }

    void NoteGroups(WalkView v)
    {
        // Adds or overwrites entries without removing any, so keys of departed members keep their
        // group until the next Pick clears the map.
        foreach (var p in Members(v)) _groups[Key(p)] = Group(p);
    }

    /// <summary>
    /// A key never recorded counts as group 0.
    /// </summary>
    int GroupOf((int Record, string Name) key) => _groups.GetValueOrDefault(key, 0);

    void Pick(WalkView v)
    {
        // A pick re-sorts everything and puts the cursor on the first row.
        _items = Nearest(v);
        _groups = [];
        NoteGroups(v);
        _pickedFrom = v.Places;
        _item = 0;
        _picked = true;
    }

    /// <summary>
    /// True when nothing has been picked yet or the view's Places list is a different object from
    /// the one picked from.
    /// </summary>
    bool Stale(WalkView v) => !_picked || _pickedFrom != v.Places;

    // Re-checks the list against the latest members: rows that left are
    // dropped, newcomers are inserted after the last row of their group or a
    // lower one, and the cursor stays on the current row where it still is.
    (bool Gone, int Pos, bool Unset) Refresh(WalkView v)
    {
        // Keeps the existing row order and only patches it. A departed current row is kept for a
        // moment so its index can be read, then removed, and the cursor takes that index. For
        // example, with [A,B,C] and the cursor on a departed B, the list becomes [A,C] with the
        // cursor on C at index 1.
        var members = Nearest(v);
        NoteGroups(v);
        // No current key when the cursor is past the end, which happens only when the list is
        // empty.
        var cur = _item < _items.Count ? _items[_item] : default((int Record, string Name)?);
        var gone = cur.HasValue && !members.Contains(cur.Value);
        var list = _items.Where(k => members.Contains(k)
            || gone && k == cur!.Value).ToList();
        foreach (var m in members.Where(m => !list.Contains(m)))
            list.Insert(list.FindLastIndex(k => GroupOf(k) <= GroupOf(m)) + 1, m);
        int removed = gone ? list.IndexOf(cur!.Value) : 0;
        if (gone) list.RemoveAt(removed);
        _items = list;
        _item = _items.Count == 0 ? 0 : gone ? Math.Min(removed, _items.Count - 1)
            : !cur.HasValue ? 0 : _items.IndexOf(cur.Value);
        // Unset means there was no current row before the refresh.
        return (gone, removed, !cur.HasValue);
    }

    // The member behind the current key, or null when it is gone.
    WalkPlace? Now(WalkView v)
    {
        if (_items.Count == 0) return null;
        var key = _items[_item];
        foreach (var p in Members(v))
            if (Key(p) == key) return p;
        return null;
    }

    void Item(WalkView? v, int dir)
    {
        if (v == null) return;
        // A stale list is rebuilt with the cursor on its first row and is not moved further.
        if (Stale(v)) Fresh(v);
        else
        {
            var (gone, pos, unset) = Refresh(v);
            if (_items.Count > 0)
            {
                // A departed row's position already holds the next row, so forward stays at pos
                // and backward uses pos - 1. With no current row, the cursor goes to the first or
                // last row depending on the direction.
                int target = unset ? (dir > 0 ? 0 : _items.Count - 1)
                    : gone ? (dir > 0 ? pos : pos - 1)
                    : _item + dir;
                // A normal step off either end plays the edge cue and leaves the cursor where it
                // was. The clamp only corrects the departed-row cases, such as pos - 1 being -1.
                if (!gone && !unset && (target < 0 || target >= _items.Count))
                {
                    _edge();
                    return;
                }
                _item = Math.Clamp(target, 0, _items.Count - 1);
            }
        }
        if (Now(v) is { } p) { _sound(SoundName.Item); _say(Line(v, p)); Selected(p); }
        else _say(NoItems());
    }

    void Selected(WalkPlace p)
    {
        // Only people and items with an exact position are passed to the selected callback.
        if (p.Kind is WalkKind.Person or WalkKind.Item && p.Exact) _selected(p);
    }

    // Home and End: first or last member of the refreshed list.
    void Jump(WalkView? v, bool first)
    {
        if (v == null) return;
        // The cursor goes to the first or last row even when the rows came from a fresh pick.
        if (Stale(v)) Fresh(v); else Refresh(v);
        if (_items.Count > 0) _item = first ? 0 : _items.Count - 1;
        if (Now(v) is { } p) { _sound(SoundName.Item); _say(Line(v, p)); Selected(p); }
        else _say(NoItems());
    }

    void Fresh(WalkView v)
    {
        // From idle, the first category with members is found searching forward from Places.
        // Otherwise the current category is rebuilt, even if it ends up empty.
        if (_category < 0) PickWithItems(v, 0, 1);
        else Pick(v);
    }

    // The member to navigate to: the current one, after refreshing the list.
    WalkPlace? Target(WalkView v)
    {
        if (Stale(v)) Fresh(v); else Refresh(v);
        return Now(v);
    }

    // --- lines and routing ----------------------------------------------------

    // "Name, quest, other section, steps, direction", or "..., here" when arrived.
    static string Line(WalkView v, WalkPlace p)
    {
        // Example: "Name, quest, other section, 5 steps, " followed by a direction word. Steps are
        // the straight distance in cells, rounded, with a minimum of 1, so 0.4 cells reads "1
        // step".
        string line = p.Quest == null ? p.Name : $"{p.Name}, {p.Quest}";
        if (Elsewhere(v, p) is { } elsewhere) line += ", " + elsewhere;
        if (Arrived(v, p)) return line + ", here";
        var (dx, dz) = Offset(v, p);
        return string.Create(C, $"{line}, {Steps(Math.Max(1, (int)Math.Round(Straight(v, p))))}, {Relative.Word(v.S.Fx, v.S.Fz, dx, dz)}");
    }

    internal static string Steps(int n) => n == 1 ? "1 step" : string.Create(C, $"{n} steps");

    /// <summary>
    /// Cell centre minus the player's position, both in cell units. In a width of 10, cell 23 has
    /// its centre at (3.5, 2.5).
    /// </summary>
    static (double DX, double DZ) Offset(WalkView v, WalkPlace p) => (
        p.Cell % v.S.Width + 0.5 - v.S.X / v.CellSize,
        p.Cell / v.S.Width + 0.5 - v.S.Z / v.CellSize);

    static double Straight(WalkView v, WalkPlace p)
    {
        var (dx, dz) = Offset(v, p);
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// A distance field seeded from the target cell alone. The cache check compares the pass map by
    /// reference, so a new view map or a changed blocked map forces a rebuild.
    /// </summary>
    int[] Field(WalkView v, int cell)
    {
        var pass = PassOf(v);
        if (_field != null && _fieldCell == cell && _fieldPass == pass) return _field;
        _field = WalkRouter.Field(pass, v.S.Width, v.S.Height, [cell]);
        _fieldCell = cell;
        _fieldPass = pass;
        return _field;
    }

    static int? Start(WalkView v) => StartCell(v);

    // The player's cell when walkable, else the nearest walkable cell close by.
    internal static int? StartCell(WalkView v)
    {
        if (!v.Pass[v.S.Cell])
            return WalkRouter.Nearest(v.Pass, v.S.Width, v.S.Height, v.S.Cell, 2);
        return v.S.Cell;
    }

    List<int>? Route(WalkView v, WalkPlace p)
    {
        if (Start(v) is not { } start) return null;
        // Follows the field from the player's start cell toward the target's cell.
        return WalkRouter.Path(Field(v, p.Cell), v.S.Width, v.S.Height, start);
    }

    // The route as straight stretches in cell units: from the fine grid's
    // points when there is one, else from the cell path's waypoints.
    List<(int Cell, double DX, double DZ, double Dist)>? Stretches(WalkView v, WalkPlace p,
        int max = int.MaxValue)
    {
        // Stretches taken from fine points carry Cell -1, because they do not end on a cell. Their
        // lengths are divided by CellSize so that both kinds are measured in cells.
        var stretches = new List<(int Cell, double DX, double DZ, double Dist)>();
        var fine = FinePoints(v, p);
        if (fine != null)
        {
            for (int i = 1; i < fine.Count && stretches.Count < max; i++)
            {
                double dx = (fine[i].X - fine[i-1].X) / v.CellSize;
                double dz = (fine[i].Z - fine[i-1].Z) / v.CellSize;
                stretches.Add((-1, dx, dz, Math.Sqrt(dx * dx + dz * dz)));
            }
        }
        else
        {
            if (Route(v, p) is not { } path) return null;
            double x = v.S.X / v.CellSize, z = v.S.Z / v.CellSize;
            // Each waypoint stretch runs from the previous point, starting at the player's exact
            // position rather than a cell centre.
            foreach (int cell in WalkRouter.Waypoints(PassOf(v), v.S.Width, path, max))
            {
                double wx = cell % v.S.Width + 0.5, wz = cell / v.S.Width + 0.5;
                stretches.Add((cell, wx - x, wz - z, Math.Sqrt((wx - x) * (wx - x) + (wz - z) * (wz - z))));
                x = wx; z = wz;
            }
        }
        // A first stretch shorter than a step and a half is folded into the second.
        if (stretches.Count > 1 && stretches[0].Dist < 1.5)
        {
            var a = stretches[0]; var b = stretches[1];
            stretches[1] = (b.Cell, a.DX + b.DX, a.DZ + b.DZ,
                Math.Sqrt((a.DX + b.DX) * (a.DX + b.DX) + (a.DZ + b.DZ) * (a.DZ + b.DZ)));
            stretches.RemoveAt(0);
        }
        return stretches;
    }

    /// <summary>
    /// Rounded length with a minimum of 1, followed by the direction word for that stretch relative
    /// to the player's facing.
    /// </summary>
    static string Stretch(WalkView v, (int, double, double, double) s)
        => string.Create(C, $"{Math.Max(1, (int)Math.Round(s.Item4))} {Relative.Word(v.S.Fx, v.S.Fz, s.Item2, s.Item3)}");

    internal bool Guiding => _target != null;
    internal WalkPlace? GuidedTarget => _target;

    internal WalkPlace? StartWalk(WalkView v)
    {
        if (Target(v) is not { } target) { _say(NoItems()); return null; }
        if (!StartGuide(v, target, _say, "Walking")) return null;
        return target;
    }

    // A point along the route, or null when not guiding.
    internal (double x, double z)? Aim(double ahead) => _route?.PointAt(_progress + ahead);
    internal double Remaining => _route == null ? 0 : Math.Max(0, _route.Length - _progress);

    // Replans the route to the current target; a reported blocked spot is
    // added as an obstacle cell and as a growing square for the fine grid.
    internal bool Replan(WalkView v, (double X, double Z)? blockedAt)
    {
        if (_target is not { } t) return false;
        if (blockedAt is { } b)
        {
            double bx = b.X, bz = b.Z;
            // Map units to cell indices. The cell is not blocked if it is the target's cell, the
            // player's cell or the start cell, so a route can still begin and end. A duplicate Add
            // leaves the cached pass map alone.
            int cx = (int)(bx / v.CellSize), cz = (int)(bz / v.CellSize);
            int cell = cz * v.S.Width + cx;
            if (cx >= 0 && cz >= 0 && cx < v.S.Width && cz < v.S.Height
                && cell != t.Cell && cell != v.S.Cell && cell != StartCell(v) && _blocked.Add(cell)) _blockedPass = null;
            // Each report blocks a larger square than the one before: half-widths of 37.5, then
            // 75, then 112.5.
            double half = 37.5 * (_blockedPoints.Count + 1);
            double ddx = bx - v.S.X, ddz = bz - v.S.Z;
            double diag = Math.Sqrt(ddx * ddx + ddz * ddz);
            // If the square's corner would reach within 25 units of the player, its centre is
            // pushed out along the same direction. With half 37.5, near is about 78, so a report
            // 40 units ahead moves to 78 ahead. The diag > 1 check avoids dividing by almost zero.
            double near = half * Math.Sqrt(2) + 25;
            if (diag > 1 && diag < near)
            {
                bx = v.S.X + ddx / diag * near;
                bz = v.S.Z + ddz / diag * near;
            }
            _blockedPoints.Add((bx, bz, half));
        }
        // The time is recorded even when planning fails, so Follow still waits before trying
        // again.
        _lastPlan = _clock();
        // On failure the old route stays in place.
        if (Plan(v, t) is not { } route) return false;
        // A changed RouteVersion tells callers that a new route line has been installed.
        RouteVersion++;
        _route = route; _progress = 0;
        return true;
    }

    // Counts routes installed since launch.
    internal int RouteVersion { get; private set; }

    void ClearBlocked()
    {
        _blocked.Clear();
        _blockedPoints.Clear();
        _blockedPass = null;
        // The fine memo is dropped too, because its key only counts blocked points and a cleared
        // list would match an old count.
        _fineMemo = null;
    }

    // The pass map with the blocked cells taken out, cached while unchanged.
    bool[] PassOf(WalkView v)
    {
        // Between clears, blocked cells are only ever added, so the source array reference plus
        // the count identifies the cached map. The view's map is cloned, never changed in place.
        if (_blocked.Count == 0) return v.Pass;
        if (_blockedPass != null && _blockedFrom == v.Pass && _blockedCount == _blocked.Count) return _blockedPass;
        var pass = (bool[])v.Pass.Clone();
        foreach (int cell in _blocked) if (cell >= 0 && cell < pass.Length) pass[cell] = false;
        (_blockedPass, _blockedFrom, _blockedCount) = (pass, v.Pass, _blocked.Count);
        return pass;
    }

    // A second press within DoubleMs starts the route again in the other
    // presentation: turns when the first press found the beacon, else the beacon.
    internal const long DoubleMs = 450;

    // Toggles guiding to the current member.
    internal void Distance(WalkView? v)
    {
        // A second press within DoubleMs restarts guidance to the first press's member in the
        // other mode. For example, a first press that started the beacon records false, so the
        // second press starts turns; if the first press stopped a turn route, the second starts
        // the beacon.
        if (v == null) return;
        long now = _clock();
        if (now - _lastP <= DoubleMs)
        {
            // Moving the last press far into the past stops a third press from counting as another
            // double. Using half of MinValue keeps now - _lastP from overflowing.
            _lastP = long.MinValue / 2;
            var p = _firstP is { } fk ? Find(v, fk) : null;
            if (p == null) { _say(NoItems()); return; }
            StartGuide(v, p, _say, turns: !_turnsBeforeP);
            return;
        }
        _lastP = now;
        _turnsBeforeP = _target != null && _turnMode;
        _firstP = null;
        var cur = _picked && _item < _items.Count ? _items[_item] : default((int Record, string Name)?);
        // Pressing while the cursor is on the member being guided turns guidance off.
        if (_target is { } g && cur.HasValue && Key(g) == cur.Value)
        {
            _firstP = Key(g);
            StopGuide();
            _say("Beacon off.");
            return;
        }
        if (Target(v) is not { } t) { _say(NoItems()); return; }
        _firstP = Key(t);
        // The refresh inside Target may move the cursor, so the guided member is checked again.
        if (_target is { } e && Key(e) == Key(t)) { StopGuide(); _say("Beacon off."); return; }
        StartGuide(v, t, _say);
    }

    /// <summary>
    /// Looks beyond the current category to all people and items, so a member that has left the
    /// list can still be found.
    /// </summary>
    WalkPlace? Find(WalkView v, (int Record, string Name) key)
        => Members(v).Concat(v.People).Concat(v.Items).FirstOrDefault(p => Key(p) == key);

    // Every route start goes through here.
    internal bool StartGuide(WalkView v, WalkPlace t, Action<string> say, string? lead = null, bool turns = false)
    {
        // Planning happens before StopGuide, so a failed start leaves the old target and route in
        // place, although their blocked spots have already been cleared.
        if (Arrived(v, t)) { say($"{t.Name}: here"); return false; }
        ClearBlocked();
        var first = Plan(v, t);
        // Legs is needed here for the total step count in the spoken line.
        if (first is null || Legs(v, t) is not { } legs) { say($"{t.Name}: no route"); return false; }
        StopGuide();
        RouteVersion++;
        _planMap = v.S.Map;
        _target = t;
        _targetFrom = (From)Cat;
        _route = first; _progress = 0;
        _lastPlan = _clock();
        _quiet = false;
        _turnMode = turns;
        // For example "Walking to Chapel, 12 steps." when a lead word is given, "Beacon on."
        // without one, or the turn legs in turn mode.
        say(turns
            ? TurnLegs(v)
            : lead == null ? "Beacon on." : $"{lead} {RouteName(t)}, {Steps(legs.Sum(l => l.N))}.");
        // Sounds the first tone right away rather than waiting for the next poll.
        Beep(v);
        return true;
    }

    // "to Chapel" for an exit named "To Chapel", "to <name>" for every other member.
    static string RouteName(WalkPlace t) =>
        t.Kind is WalkKind.Exit or WalkKind.Stair && t.Name.StartsWith("To ", StringComparison.Ordinal)
            ? "to " + t.Name[3..]
            : "to " + t.Name;

    internal void StopGuide()
    {
        // Does nothing when not guiding, so the blocked spots and beacons are only touched while a
        // target exists.
        if (_target == null) return;
        _target = null;
        _route = null;
        ClearBlocked();
        _quiet = false;
        _beacon?.Stop();
        _turnBeacon?.Stop();
        _turnMode = false;
        _turnsOf = null;
        _turnAt = null;
    }

    void QuietBeacons() { _beacon?.Quiet(); _turnBeacon?.Quiet(); }

    // --- turn announcing -------------------------------------------------------

    // The indices of the route's real corners: bends under RealTurnDegrees or
    // legs shorter than RealLeg are merged into the corner before them.
    static int[] RealTurns(IReadOnlyList<(double X, double Z)> line)
    {
        var turns = new List<int>();
        for (int i = 1; i < line.Count; i++)
        {
            if (turns.Count > 0)
            {
                var (ax, az) = line[turns.Count > 1 ? turns[^2] : 0];
                var (bx, bz) = line[turns[^1]];
                double ux = bx - ax, uz = bz - az, vx = line[i].X - bx, vz = line[i].Z - bz;
                double turn = Math.Abs(Math.Atan2(ux * vz - uz * vx, ux * vx + uz * vz)) * 180 / Math.PI;
                if (turn < RealTurnDegrees || Flat((bx, bz), line[i]) < RealLeg)
                {
                    turns[^1] = i;
                    continue;
                }
            }
            turns.Add(i);
        }
        // A first corner too close to the start is no turn.
        if (turns.Count > 1 && Flat(line[0], line[turns[0]]) < RealLeg)
            turns.RemoveAt(0);
        // Never empty: with no corners, the route's last point is the only one.
        return turns.Count > 0 ? turns.ToArray() : [line.Count - 1];
    }

    static double Flat((double X, double Z) a, (double X, double Z) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    // Steps and direction from the player to a point.
    static string Leg(WalkView v, (double X, double Z) to)
    {
        double dx = to.X - v.S.X, dz = to.Z - v.S.Z;
        // Distance in cells, rounded, with a minimum of 1.
        int n = Math.Max(1, (int)Math.Round(Math.Sqrt(dx * dx + dz * dz) / v.CellSize));
        return string.Create(C, $"{n} {Relative.Word(v.S.Fx, v.S.Fz, dx, dz)}");
    }

    // The route's legs between its corners, spoken as one line.
    string TurnLegs(WalkView v)
    {
        var pts = _route!.Points;
        var (legs, turns) = Folded(v, pts);
        // Records the first corner as already announced, so TurnTone does not speak it again right
        // after this line.
        _turnIdx = turns; _turnsOf = _route; _turnAt = pts[turns[0]];
        return string.Join(", ", legs.Select(l => string.Create(C, $"{l.Norm} {l.Dir}"))) + ".";
    }

    // Legs between real corners; consecutive legs in the same direction merge.
    static (List<(int Norm, string Dir)> Legs, int[] Idx) Folded(WalkView v, IReadOnlyList<(double X, double Z)> pts)
    {
        // Neighbouring legs with the same direction word are added together, and the later
        // corner's index replaces the earlier one. For example, 3 steps and 4 steps both toward
        // the same word become 7.
        var legs = new List<(int Norm, string Dir)>();
        var idx = new List<int>();
        (double X, double Z) prev = (v.S.X, v.S.Z);
        foreach (int i in RealTurns(pts))
        {
            double dx = pts[i].X - prev.X, dz = pts[i].Z - prev.Z;
            string dir = Relative.Word(v.S.Fx, v.S.Fz, dx, dz);
            int n = Math.Max(1, (int)Math.Round(Math.Sqrt(dx * dx + dz * dz) / v.CellSize));
            if (legs.Count > 0 && legs[^1].Dir == dir)
            {
                legs[^1] = (legs[^1].Norm + n, dir);
                idx[^1] = i;
            }
            else
            {
                legs.Add((n, dir));
                idx.Add(i);
            }
            prev = pts[i];
        }
        return (legs, idx.ToArray());
    }

    // Aims the turn beacon at the next corner not yet passed, announcing it
    // when that corner changes.
    void TurnTone(WalkView v)
    {
        if (_route == null) return;
        var pts = _route.Points;
        // Corner indices are rebuilt whenever the route object has changed, compared by reference.
        if (_turnsOf != _route)
        {
            _turnIdx = Folded(v, pts).Idx;
            _turnsOf = _route;
        }
        // Aims at the first corner lying more than TurnPassed beyond progress, falling back to the
        // last corner.
        int next = _turnIdx[^1];
        foreach (int i in _turnIdx)
        {
            if (_route.AlongAt(i) > _progress + TurnPassed)
            {
                next = i;
                break;
            }
        }
        var at = pts[next];
        // A corner is announced only when it lies more than TurnMoved from the one announced
        // before, so small shifts after a replan stay silent.
        if (_turnAt is not { } prev || Flat(prev, at) > TurnMoved)
        {
            _turnAt = at;
            _sound(SoundName.Turn);
            _guide(Leg(v, at));
        }
        // The flag tells the beacon math whether it is aiming at the route's final point.
        _turnBeacon?.Set(BeaconMath.Turn(v.S.X, v.S.Z, v.S.Fx, v.S.Fz, at, next == pts.Count - 1, TurnVolume));
    }

    const double RealTurnDegrees = 35, RealLeg = 120;
    const double TurnPassed = 30, TurnMoved = 100;
    bool _turnMode;
    RouteLine? _turnsOf;
    (double X, double Z)? _turnAt;
    int[] _turnIdx = [];
    long _lastP = long.MinValue / 2;
    (int Record, string Name)? _firstP;
    bool _turnsBeforeP;

    internal const double NearReach = 400;

    // The fine router's last result, by grid, start, target and blocked count.
    ((FineGrid G, double Sx, double Sz, double Dx, double Dz, bool Exact, int Blocked) Key, List<(double X, double Z)>? Points)? _fineMemo;

    // The route as map points: the fine grid's when there is one, else the
    // cell path's waypoints ending at the target's point.
    RouteLine? Plan(WalkView v, WalkPlace t)
    {
        // The cell route starts at the player's exact position and runs through cell centres. With
        // width 10 and size 100, cell 23 becomes (350, 250). The last centre is replaced by the
        // target's point when the path ends on the target's cell, and otherwise the point is
        // appended.
        if (FinePoints(v, t) is { } fine) return new RouteLine(fine);
        if (Route(v, t) is not { } path) return null;
        double size = v.CellSize;
        var pts = new List<(double X, double Z)> { (v.S.X, v.S.Z) };
        foreach (int cell in WalkRouter.Waypoints(PassOf(v), v.S.Width, path, int.MaxValue))
            pts.Add(((cell % v.S.Width + 0.5) * size, (cell / v.S.Width + 0.5) * size));
        var end = Point(v, t);
        if (pts.Count > 1 && path[^1] == t.Cell) pts[^1] = end;
        else pts.Add(end);
        return new RouteLine(pts);
    }

    List<(double X, double Z)>? FinePoints(WalkView v, WalkPlace t)
    {
        var fg = v.Fine;
        if (fg == null) return null;
        var end = Point(v, t);
        (FineGrid G, double Sx, double Sz, double Dx, double Dz, bool Exact, int Blocked) key =
            (fg, v.S.X, v.S.Z, end.X, end.Z, t.Exact, _blockedPoints.Count);
        if (_fineMemo is { } memo && memo.Key.Equals(key)) return memo.Points;
        // A blocked test is passed only when squares exist.
        Func<int, bool>? blocked = _blockedPoints.Count == 0 ? null : c => FineBlocked(fg, c);
        var sv = v.Sections;
        // An exit to a known section routes into any fine cell of that section instead of to one
        // point.
        var pts = t.Kind == WalkKind.Exit && t.Section >= 0 && sv != null
            ? FineRouter.ToArea(fg, v.S.X, v.S.Z, c => SectionOf(v, sv, fg, c) == t.Section, blocked)
            : FineRouter.Route(fg, v.S.X, v.S.Z, end.X, end.Z, blocked);
        // An exact target's point is appended when the route ends somewhere else.
        if (pts != null && t.Exact && pts[^1] != end) pts.Add(end);
        _fineMemo = (key, pts);
        return pts;
    }

    // The section of a fine grid cell, -1 outside the map.
    static int SectionOf(WalkView v, WalkSectionsView sv, FineGrid g, int c)
    {
        // Per is the number of fine cells per coarse cell side. With 4 per side, fine column 9
        // lies in cell column 2.
        int per = Math.Max(1, (int)(v.CellSize / FineGrid.Cell));
        int x = c % g.W / per, z = c / g.W / per;
        if (x >= v.S.Width || z >= v.S.Height) return -1;
        return sv.At(z * v.S.Width + x);
    }

    bool FineBlocked(FineGrid g, int c)
    {
        // Tests the fine cell's centre against each square; a centre on an edge counts as inside.
        double x = (c % g.W + 0.5) * FineGrid.Cell, z = (c / g.W + 0.5) * FineGrid.Cell;
        foreach (var (bx, bz, half) in _blockedPoints)
            if (Math.Abs(bx - x) <= half && Math.Abs(bz - z) <= half) return true;
        return false;
    }

    // The exact position when known, else the cell's center.
    static (double X, double Z) Point(WalkView v, WalkPlace t)
    {
        if (!t.Exact) return ((t.Cell % v.S.Width + 0.5) * v.CellSize, (t.Cell / v.S.Width + 0.5) * v.CellSize);
        return (t.X, t.Z);
    }

    internal static double DistanceTo(WalkView v, WalkPlace t)
    {
        var (x, z) = Point(v, t);
        return Math.Sqrt((x - v.S.X) * (x - v.S.X) + (z - v.S.Z) * (z - v.S.Z));
    }

    /// <summary>
    /// Exits count as reached by entering their section. Stairs count as reached within
    /// ObjectReach, or by being in their landing section when one is set.
    /// </summary>
    static bool Arrived(WalkView v, WalkPlace t) => t.Kind switch
    {
        WalkKind.Exit => v.Section == t.Section,
        WalkKind.Person => DistanceTo(v, t) <= PersonReach,
        WalkKind.Object => DistanceTo(v, t) <= ObjectReach,
        WalkKind.Item => DistanceTo(v, t) <= ItemReach,
        WalkKind.Stair => DistanceTo(v, t) <= ObjectReach || t.Section >= 0 && v.Section == t.Section,
        _ => DistanceTo(v, t) <= PlaceReach,
    };

    void Beep(WalkView v)
    {
        if (_route == null) return;
        if (_turnMode) { TurnTone(v); return; }
        // The beacon sounds toward a carrot point taken along the route from the current progress,
        // and also receives the remaining length.
        var carrot = BeaconMath.Carrot(_route, _progress);
        _beacon?.Set(BeaconMath.Sound(v.S.X, v.S.Z, v.S.Fx, v.S.Fz, carrot, Math.Max(0, _route.Length - _progress), BeaconVolume));
    }

    // Speaks every leg of the route to the current member and the total.
    internal void FullPath(WalkView? v)
    {
        // Speaks the route without starting guidance.
        if (v == null) return;
        if (Target(v) is not { } t) { _say(NoItems()); return; }
        if (Arrived(v, t)) { _say($"{t.Name}: here"); return; }
        if (Legs(v, t) is not { } legs) { _say($"{t.Name}: no route"); return; }
        _say(string.Create(C, $"{t.Name}: {string.Join(", ", legs.Select(l => $"{l.N} {l.Dir}"))}. Total {Steps(legs.Sum(l => l.N))}."));
    }

    List<(int N, string Dir)>? Legs(WalkView v, WalkPlace t)
    {
        if (Stretches(v, t) is not { } stretches) return null;
        var legs = new List<(int N, string Dir)>();
        foreach (var s in stretches)
        {
            string dir = Relative.Word(v.S.Fx, v.S.Fz, s.DX, s.DZ);
            int n = Math.Max(1, (int)Math.Round(s.Dist));
            if (legs.Count > 0 && legs[^1].Dir == dir) legs[^1] = (legs[^1].N + n, dir);
            else legs.Add((n, dir));
        }
        // An empty route still yields one leg: a single step toward the target's point.
        if (legs.Count == 0)
        {
            var end = Point(v, t);
            legs.Add((1, Relative.Word(v.S.Fx, v.S.Fz, end.X - v.S.X, end.Z - v.S.Z)));
        }
        return legs;
    }

    // Runs every poll: follows the moving target, advances along the route,
    // replans when off route or when the target moved, and drives the beacon.
    internal void Follow(WalkView? v)
    {
        if (v == null)
        {
            if (_target != null && !_quiet)
            {
                QuietBeacons();
                _quiet = true;
            }
            // The < check stops the counter at ForgetPolls, so Reset runs once per absence.
            if (_outside < ForgetPolls && ++_outside == ForgetPolls) Reset();
            return;
        }
        _outside = 0;
        if (_target is not { } t || _route == null) return;
        // While the player is not free, the beacons go quiet but the route is kept.
        if (!v.Free)
        {
            if (!_quiet) QuietBeacons();
            _quiet = true;
            return;
        }
        if (v.S.Map != _planMap)
        {
            StopGuide();
            _guide("Route ended.");
            return;
        }
        _quiet = false;
        var goal = t;
        // Moving targets are looked up again by key among every person or item, with the last
        // match winning. If no match is found, guidance ends.
        if (_targetFrom is From.People or From.Quests or From.Items)
        {
            IEnumerable<WalkPlace> pool = _targetFrom switch
            {
                From.Quests => v.People.Concat(v.Items),
                From.Items => v.Items,
                _ => v.People,
            };
            WalkPlace? found = null;
            foreach (var p in pool)
                if (Key(p) == Key(t)) found = p;
            if (found == null)
            {
                StopGuide();
                _guide("Beacon off.");
                return;
            }
            goal = _target = found;
        }
        if (Arrived(v, goal)) { Arrive(v, goal); return; }
        long now = _clock();
        // Only the part of the route from 150 behind to 600 ahead of progress is searched. The
        // result is the distance along the route and the distance off it.
        var (along, off) = _route.Project(v.S.X, v.S.Z, _progress - 150, _progress + 600);
        var end = Point(v, goal);
        var routeEnd = _route.End;
        bool moved = Math.Sqrt((end.X - routeEnd.Item1) * (end.X - routeEnd.Item1)
            + (end.Z - routeEnd.Item2) * (end.Z - routeEnd.Item2)) > Moved;
        // For example, being 350 off the route with 2600 ms since the last plan triggers a replan.
        if (off > OffRoute && now - _lastPlan >= ReplanMs || moved && now - _lastPlan >= FollowReplanMs)
        {
            _lastPlan = now;
            if (Plan(v, goal) is not { } route)
            {
                StopGuide();
                _guide("Lost the route.");
                return;
            }
            RouteVersion++;
            _route = route;
            _progress = 0;
            // The player is projected onto the new route from its start.
            along = route.Project(v.S.X, v.S.Z, 0, 600).Item1;
        }
        // Progress never moves backward on the same route.
        _progress = Math.Max(_progress, along);
        Beep(v);
    }

    // An object counts as reached once its label shows within NearReach.
    internal bool ArriveNear(WalkView v)
    {
        // Holds only for an Object target whose label is shown for its Spot and which is within
        // NearReach.
        if (!Guiding || GuidedTarget is not { Kind: WalkKind.Object } t
            || v.LabelShown?.Invoke(t.Spot) != true || DistanceTo(v, t) > NearReach) return false;
        Arrive(v, t);
        return true;
    }

    void Arrive(WalkView v, WalkPlace t)
    {
        StopGuide();
        _sound(SoundName.Arrival);
        // Exits only play the arrival sound.
        if (t.Kind == WalkKind.Exit) return;
        _guide(ArrivalLine(v, t));
    }

    // The arrival line: the name, where to face when not facing the target,
    // and the button prompt when the target can be used.
    internal static string ArrivalLine(WalkView v, WalkPlace t)
    {
        // Members with no exact position, places and exits, and a NaN heading all give just the
        // name.
        if (t.Kind is not (WalkKind.Person or WalkKind.Object or WalkKind.Stair or WalkKind.Item)
            || !t.Exact || double.IsNaN(v.S.Hx))
            return t.Name + ".";
        if (t.Kind == WalkKind.Stair && t.Section >= 0 && v.Section == t.Section) return t.Name + ".";
        double dx = t.X - v.S.X, dz = t.Z - v.S.Z;
        double dist = Math.Sqrt(dx * dx + dz * dz);
        // Counts as facing within TurnPassed, or when the heading's dot product with the direction
        // divided by the distance reaches cos 45° ≈ 0.707. A target straight ahead gives 1.
        if (!(dist < TurnPassed || (dx * v.S.Hx + dz * v.S.Hz) / dist >= Math.Cos(Math.PI / 4)))
            return t.Name + ", face " + Relative.Word(v.S.Fx, v.S.Fz, dx, dz) + ".";
        // People and items always get the prompt once faced; objects and stairs get it only while
        // their label is shown.
        bool prompt = t.Kind is WalkKind.Person or WalkKind.Item || v.LabelShown?.Invoke(t.Spot) == true;
        return prompt ? t.Name + ". Press A." : t.Name + ".";
    }

    /// <summary>
    /// Values 0–5 line up with the Categories array.
    /// </summary>
    enum From
    {
        Places,
        People,
        Quests,
        Objects,
        Items,
        Exits,
    }
}
