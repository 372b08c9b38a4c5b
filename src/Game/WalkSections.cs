using System.Linq;

namespace FE3HAccess.Game;

/// <summary>One rectangle of an area's bounds in cells. A rectangle whose
/// four bounds are all zero, or whose bounds are inverted, is unused.</summary>
internal sealed record AreaRect(
    int Record, int XMin, int XMax, int ZMin, int ZMax, int Area)
{
    /// <summary>
    /// All-zero bounds count as unused, so a rectangle covering only cell (0,0) is dropped too.
    /// </summary>
    internal bool Used => XMax >= XMin && ZMax >= ZMin && (XMin | XMax | ZMin | ZMax) != 0;

    internal bool Holds(int x, int z) =>
        x >= XMin && x <= XMax && z >= ZMin && z <= ZMax;
}

/// <summary>The section names, and for every cell the index of its section
/// in <c>Names</c>, or -1 where it has none.</summary>
internal sealed record WalkSectionMap(
    int[] Of, IReadOnlyList<MsgRef> Names);

/// <summary>Names the sections of the walkable map: each connected piece of
/// one region is named by the area rectangles most of its cells lie in,
/// else by the first matching rule; unnamed pieces then take the section
/// of their nearest named neighbour.</summary>
internal static class WalkSections
{
    private static readonly (int dx, int dz)[] Steps =
        { (1, 0), (-1, 0), (0, 1), (0, -1) };

    internal static WalkSectionMap Build(bool[] pass, byte[] region, int w, int h,
        IReadOnlyList<AreaRect> rects, IReadOnlyList<SectionRule> rules, MsgRef areaNames)
    {
        int size = w * h;
        var used = rects.Where(r => r.Used).ToList();
        // Each area is named by its lowest record number, offset from areaNames.
        var areaName = used.GroupBy(r => r.Area).ToDictionary(
            g => g.Key, g => areaNames.Plus(g.Min(r => r.Record)));
        var of = new int[size];
        Array.Fill(of, -1);
        var names = new List<MsgRef>();
        var index = new Dictionary<MsgRef, int>();
        var piece = new List<int>();
        var seen = new bool[size];
        var q = new Queue<int>();
        for (int start = 0; start < size; start++)
        {
            // Region 0 and unwalkable cells never start a piece, and Fill never names them either.
            if (seen[start] || !pass[start] || region[start] == 0) continue;
            piece.Clear();
            byte r = region[start];
            // Marked on enqueue, not dequeue, so no cell enters the queue twice.
            seen[start] = true;
            q.Enqueue(start);
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                piece.Add(c);
                for (int k = 0; k < 4; k++)
                {
                    int n = Neighbour(c, k, w, h);
                    // A piece is 4-connected and stays within the one region it started in.
                    if (n >= 0 && !seen[n] && pass[n] && region[n] == r)
                    { seen[n] = true; q.Enqueue(n); }
                }
            }
            if (Name(piece, r, w, used, areaName, rules) is not { } name) continue;
            // Pieces that get the same name share one index, so Names holds each name once.
            if (!index.TryGetValue(name, out int at))
            {
                at = names.Count;
                names.Add(name);
                index[name] = at;
            }
            // Pieces with no name stay at -1 here, and Fill names them later.
            foreach (int c in piece) of[c] = at;
        }
        Fill(of, pass, region, w, h);
        return new WalkSectionMap(of, names);
    }

    /// <summary>The area most of the piece's cells lie in, the lower area
    /// number on a tie; else the first rule for this region whose cell lies
    /// in the piece and whose left bound the piece keeps to.</summary>
    private static MsgRef? Name(List<int> piece, byte region, int w, List<AreaRect> rects,
        Dictionary<int, MsgRef> areaName, IReadOnlyList<SectionRule> rules)
    {
        var votes = new Dictionary<int, int>();
        foreach (int c in piece)
            foreach (var r in rects)
                if (r.Holds(c % w, c / w))
                {
                    votes[r.Area] = votes.GetValueOrDefault(r.Area) + 1;
                    // Each cell votes once, for the first used rectangle holding it, even where
                    // rectangles overlap.
                    break;
                }
        if (votes.Count > 0)
            return areaName[votes.OrderByDescending(v => v.Value).ThenBy(v => v.Key).First().Key];
        foreach (var rule in rules)
        {
            if (!rule.Regions.Contains(region)) continue;
            if (rule.Cell is { } cell)
            {
                var (cx, cz) = cell;
                // A rule with a cell applies only to the piece that holds that cell.
                if (!piece.Contains(cz * w + cx)) continue;
            }
            // MinX rejects a piece if any of its cells lies left of it.
            if (rule.MinX is int minX && piece.Any(c => c % w < minX)) continue;
            return rule.Name;
        }
        // Null leaves the piece unnamed, for Fill to handle.
        return null;
    }

    /// <summary>Spreads each named section outward into the unnamed walkable
    /// cells of any region.</summary>
    private static void Fill(int[] of, bool[] pass, byte[] region, int w, int h)
    {
        // Breadth-first from every named cell, so an unnamed cell takes the section nearest in
        // steps. Equal distances go to the earlier index.
        var q = new Queue<int>();
        for (int i = 0; i < of.Length; i++)
            if (of[i] >= 0) q.Enqueue(i);
        while (q.Count > 0)
        {
            int c = q.Dequeue();
            for (int k = 0; k < 4; k++)
            {
                int n = Neighbour(c, k, w, h);
                // Unlike Build, this spreads across region borders, but never into region 0.
                if (n >= 0 && of[n] < 0 && pass[n] && region[n] != 0)
                {
                    of[n] = of[c];
                    q.Enqueue(n);
                }
            }
        }
    }

    private static int Neighbour(int c, int k, int w, int h)
    {
        int x = c % w + Steps[k].dx, z = c / w + Steps[k].dz;
        if (x < 0 || z < 0 || x >= w || z >= h) return -1;
        return z * w + x;
    }
}

/// <summary>Wall and door tones for the four directions around the
/// player.</summary>
internal sealed class WallTones
{
    // The range within which a wall is heard; it follows the corridor's
    // width between these.
    internal const double MinRange = 300.0, MaxRange = 1000.0;
    // A door is heard this many times farther out than a wall.
    internal const double DoorPerWall = 2.33;
    // The cosine a door's bearing must pass to enter a sector, and to stay
    // held there; HoldCone also scales the corridor's width into the range.
    internal const double DoorCone = 0.8, HoldCone = 0.6;
    // How far beyond the door range a held door may still be heard.
    internal const double HoldRange = 1.15;
    // The loudest each voice plays.
    internal const float SideMax = 0.32f, AheadMax = 0.28f, BehindMax = 0.28f,
        DoorMax = 0.55f;
    internal double Range => _range;
    internal readonly record struct Voice(float Wall, float Door, float Pan);

    internal void Reset()
    {
        _range = MinRange;
        Array.Clear(_held);
    }

    private static readonly float[] Pans = { 0f, 0f, -0.9f, 0.9f };
    private static readonly float[] Caps = { AheadMax, BehindMax, SideMax, SideMax };

    private double _range = MinRange;
    private readonly (double x, double z)?[] _held = new (double, double)?[4];
    internal double[] Clear { get; } = new double[4];

    /// <summary>One gain and pan per direction - ahead, behind, left, right:
    /// the wall by how near it is within the current range, and in its
    /// place the nearest door in that sector.</summary>
    internal Voice[] Update(FineGrid g, double x, double z, double fx, double fz,
        float wallScale, float doorScale)
    {
        // Ahead, behind, then the two perpendiculars. Their order must match Pans and Caps: left
        // pans -0.9 and right pans 0.9.
        var dirs = new[] { (fx, fz), (-fx, -fz), (fz, -fx), (-fz, fx) };
        for (int s = 0; s < 4; s++)
            Clear[s] = g.BodyClear(x, z, dirs[s].Item1, dirs[s].Item2, MaxRange);

        // The range eases toward the narrower of the two corridor widths.
        double wall = Math.Min(Clear[0] + Clear[1], Clear[2] + Clear[3]);
        // The range eases 15% of the way per update. For example, with both widths at 1000, the
        // target is 600, clamped to 300..1000, and the range moves from 300 to 345.
        _range += (Math.Clamp(wall * HoldCone, MinRange, MaxRange) - _range) * 0.15;

        var voices = new Voice[4];
        for (int s = 0; s < 4; s++)
        {
            double dr = _range * DoorPerWall;
            var (door, dd) = NearestDoor(g.Doors, x, z, dirs[s], dr, _held[s]);
            // A door well beyond the wall in that direction is hidden by it.
            if (door != null && Clear[s] + 100 < dd)
            {
                dd = double.PositiveInfinity;
                door = null;
            }
            // A hidden door is also released, so it must pass the stricter DoorCone to return.
            _held[s] = door;
            float wallGain = (float)Math.Pow(Falloff(Clear[s], _range), 0.75)
                * Caps[s] * wallScale;
            float doorGain = door == null
                ? 0f : (float)Falloff(dd, dr) * DoorMax * doorScale;
            // A door replaces the wall's voice in its sector rather than mixing with it.
            voices[s] = new Voice(door == null ? wallGain : 0f, doorGain, Pans[s]);
        }
        return voices;
    }

    /// <summary>Silent at the range's edge, rising by the square of nearness,
    /// flat within 50.</summary>
    private static double Falloff(double d, double range)
    {
        // For example, with a range of 300, d = 50 gives t = 0.833, so a gain of 0.69. Any d below
        // 50 gives the same value.
        if (d >= range) return 0;
        double t = 1 - Math.Max(d, 50) / range;
        return t * t;
    }

    /// <summary>The door held last time while it stays within the held range
    /// and cone, else the nearest inside DoorCone, with its distance; null
    /// and infinity where there is none.</summary>
    private static ((double x, double z)?, double) NearestDoor(
        IReadOnlyList<(double x, double z)> doors,
        double x, double z, (double, double) dir, double range, (double x, double z)? held)
    {
        // The held door must still be in the list with exactly the same coordinates.
        if (held is { } h && doors.Contains(h))
        {
            var (hx, hz) = h;
            double ex = hx - x, ez = hz - z, dist = Math.Sqrt(ex * ex + ez * ez);
            // The wider cone and range let a held door stay put, so it does not flip between
            // sectors near the edge.
            if (dist >= 30 && dist <= range * HoldRange
                && (ex * dir.Item1 + ez * dir.Item2) / dist > HoldCone)
                return ((hx, hz), dist);
        }
        (double x, double z)? best = null;
        double bd = double.PositiveInfinity;
        foreach (var (dx, dz) in doors)
        {
            double fx = dx - x, fz = dz - z;
            double d = Math.Sqrt(fx * fx + fz * fz);
            // Doors within 30 are skipped in both searches.
            if (d < 30 || d > range || (fx * dir.Item1 + fz * dir.Item2) / d <= DoorCone) continue;
            if (d >= bd) continue;
            (best, bd) = ((dx, dz), d);
        }
        return (best, bd);
    }
}
