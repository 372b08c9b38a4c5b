using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>A square of the battle map, X across and Y down.</summary>
internal readonly record struct Pt(int X, int Y);

/// <summary>
/// What the search runs on, indexed [x, y]: the cost of entering each square (-1 where it can't be
/// entered), the squares held by the other side (never entered) and the squares held by the unit's
/// own side (passed through, never stopped on).
/// </summary>
internal sealed class PathGrid(int width, int height)
{
    internal int Width { get; } = width;
    internal int Height { get; } = height;
    internal int[,] Cost { get; } = new int[width, height];
    internal bool[,] Blocked { get; } = new bool[width, height];
    internal bool[,] Occupied { get; } = new bool[width, height];

    internal bool Inside(Pt p) => p.X >= 0 && p.Y >= 0 && p.X < Width && p.Y < Height;
}

/// <summary>Steps in one map direction: "north" is up the map (Y falling), "east" is X rising.</summary>
internal sealed record Leg(string Dir, int Steps);

/// <summary>
/// A way across the map, start square first. TurnEnds are the indices into Path where each turn's
/// move ends, the last one the end of the path; none when the start is already a goal.
/// </summary>
internal sealed record Route(IReadOnlyList<Pt> Path, IReadOnlyList<int> TurnEnds);

/// <summary>
/// The battle map's ways: straight lines, least-cost routes over a <see cref="PathGrid"/> split into
/// the unit's turns, the squares a target is reached from, and all of them as words.
/// </summary>
internal static class Pathfinder
{
    // Map directions in clockwise order, so turning by the camera's quarter is a subtraction.
    private static readonly (string Dir, int Dx, int Dy)[] Dirs =
        [("north", 0, -1), ("east", 1, 0), ("south", 0, 1), ("west", -1, 0)];

    // What each map direction is called once turned to the screen: index 0 is the screen's up.
    private static readonly string[] Screen = ["up", "right", "down", "left"];

    /// <summary>The way from one square to another ignoring the map: the rows first, then the
    /// columns. Empty when the squares are the same.</summary>
    internal static IReadOnlyList<Leg> Straight(Pt from, Pt to)
    {
        var legs = new List<Leg>();
        int dy = to.Y - from.Y, dx = to.X - from.X;
        if (dy != 0) legs.Add(new Leg(dy < 0 ? "north" : "south", Math.Abs(dy)));
        if (dx != 0) legs.Add(new Leg(dx < 0 ? "west" : "east", Math.Abs(dx)));
        return legs;
    }

    /// <summary>The legs of path[from..to], each run of steps in one direction a leg; a `to` of -1
    /// means the end of the path.</summary>
    internal static IReadOnlyList<Leg> Legs(IReadOnlyList<Pt> path, int from, int to)
    {
        if (to < 0) to = path.Count - 1;
        var legs = new List<Leg>();
        for (var i = from; i < to; i++)
        {
            var dir = DirOf(path[i], path[i + 1]);
            // Steps in the same direction as the leg before add to it.
            if (legs.Count > 0 && legs[^1].Dir == dir) legs[^1] = legs[^1] with { Steps = legs[^1].Steps + 1 };
            else legs.Add(new Leg(dir, 1));
        }
        return legs;
    }

    /// <summary>
    /// The legs as arrow keys for the camera's quarter (0 when up is north, 1 when up is east, and
    /// so on): with up going east, a leg east reads "up" and a leg north "left". For example
    /// "3 up, 2 right"; "here" with no legs.
    /// </summary>
    internal static string Say(IReadOnlyList<Leg> legs, int quarter)
    {
        if (legs.Count == 0) return "here";
        return string.Join(", ", legs.Select(l =>
        {
            var d = Array.FindIndex(Dirs, x => x.Dir == l.Dir);
            return string.Create(CultureInfo.InvariantCulture, $"{l.Steps} {Screen[((d - quarter) % 4 + 4) % 4]}");
        }));
    }

    /// <summary>
    /// The least-cost way from start to the nearest goal it can stop on, entering each square at its
    /// cost, never entering blocked squares and passing through occupied ones without stopping.
    /// Split into turns of at most `move`, each ending on a square the unit can stop on. Among
    /// equal ways, the one keeping its direction longest wins, starting with `prefer` (a
    /// <see cref="Leg.Dir"/>). Null when no goal can be reached.
    /// </summary>
    internal static Route? Find(PathGrid g, Pt start, IReadOnlySet<Pt> goals, int move, string? prefer = null)
    {
        // The cost from each square to the nearest goal, searched outward from the goals: a step
        // from a square onto its neighbour costs the neighbour's cost. The start needs no check,
        // since the unit already stands there.
        var left = new Dictionary<Pt, int>();
        var pq = new PriorityQueue<Pt, int>();
        foreach (var goal in goals)
        {
            if (goal == start || Enterable(g, goal) && !g.Occupied[goal.X, goal.Y])
            {
                left[goal] = 0;
                pq.Enqueue(goal, 0);
            }
        }
        while (pq.TryDequeue(out var at, out var c))
        {
            // Stale queue entries are skipped, as in MarkedReach.Area.
            if (c > left[at] || at == start) continue;
            var nc = c + g.Cost[at.X, at.Y];
            foreach (var (_, dx, dy) in Dirs)
            {
                var n = new Pt(at.X + dx, at.Y + dy);
                if (n != start && !Enterable(g, n)) continue;
                if (!left.TryGetValue(n, out var known) || known > nc)
                {
                    left[n] = nc;
                    pq.Enqueue(n, nc);
                }
            }
        }
        if (!left.ContainsKey(start)) return null;

        // Walks forward from the start on squares whose remaining cost falls by exactly the cost of
        // entering them, so every step stays on a least-cost way. The direction of the step before
        // is tried first.
        var path = new List<Pt> { start };
        var here = start;
        var last = prefer;
        while (left[here] > 0)
        {
            var next = Dirs.OrderBy(d => d.Dir == last ? 0 : 1)
                .Select(d => (d.Dir, P: new Pt(here.X + d.Dx, here.Y + d.Dy)))
                .First(d => d.P != start && left.TryGetValue(d.P, out var r) && r + g.Cost[d.P.X, d.P.Y] == left[here]);
            path.Add(next.P);
            last = next.Dir;
            here = next.P;
        }

        // Each turn goes as far as the move allows and ends on the last square on the way that the
        // unit can stop on. For example, with move 4 and squares costing 1, 1, 3, the first turn
        // ends after two squares.
        var ends = new List<int>();
        var from = 0;
        while (from < path.Count - 1)
        {
            int spent = 0, stop = -1;
            for (var i = from + 1; i < path.Count; i++)
            {
                spent += g.Cost[path[i].X, path[i].Y];
                if (spent > move) break;
                if (!g.Occupied[path[i].X, path[i].Y]) stop = i;
            }
            // No square this turn can be stopped on: the way can't be walked.
            if (stop < 0) return null;
            ends.Add(stop);
            from = stop;
        }
        return new Route(path, ends);
    }

    /// <summary>The squares inside the grid from which a target of size×size squares, its corner at
    /// `target`, is min to max steps away (counted to its nearest square).</summary>
    internal static IReadOnlySet<Pt> AttackSquares(PathGrid g, Pt target, int min, int max, int size)
    {
        var set = new HashSet<Pt>();
        for (var y = target.Y - max; y < target.Y + size + max; y++)
        {
            for (var x = target.X - max; x < target.X + size + max; x++)
            {
                // The distance to the footprint is the gap across plus the gap down; a square
                // level with the footprint has no gap on that axis.
                var d = Math.Max(0, Math.Max(target.X - x, x - (target.X + size - 1)))
                    + Math.Max(0, Math.Max(target.Y - y, y - (target.Y + size - 1)));
                var p = new Pt(x, y);
                if (d >= min && d <= max && g.Inside(p)) set.Add(p);
            }
        }
        return set;
    }

    private static bool Enterable(PathGrid g, Pt p) => g.Inside(p) && g.Cost[p.X, p.Y] >= 0 && !g.Blocked[p.X, p.Y];

    private static string DirOf(Pt a, Pt b) => Dirs.First(d => d.Dx == b.X - a.X && d.Dy == b.Y - a.Y).Dir;
}
