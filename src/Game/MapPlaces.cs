using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// One walk-to place: its identity, the point the game walks to, and its holding rectangle.
internal sealed record MapPlace(int Id, double X, double Z, double XMin, double XMax, double ZMin, double ZMax)
{
    /// Whether the position stands inside the rectangle the game holds the player to.
    internal bool Holds(double x, double z) => x >= XMin && x <= XMax && z >= ZMin && z <= ZMax;
}

/// The game's walk points, together with the floor areas the positions stand in.
internal sealed class MapPlaces
{
    /// The cell no area occupies, and the answer for a position the table does not reach.
    internal const int NoArea = 100;

    private readonly IReadOnlyList<MapPlace> _places;
    private readonly byte[] _areas;
    private readonly int _size;
    private readonly double _cell;
    private readonly double _penalty;

    internal MapPlaces(
        IReadOnlyList<MapPlace> places,
        byte[] areas,
        int size,
        double cell,
        double penalty)
    {
        _places = places;
        _areas = areas;
        _size = size;
        _cell = cell;
        _penalty = penalty;
    }

    /// The walk points.
    internal IReadOnlyList<MapPlace> Places => _places;

    /// The floor cell a position stands in, or `NoArea`.
    ///
    /// Floor over cell: x over cell, z over cell, row major.
    internal int Area(double x, double z)
    {
        // Negative positions and NaN both fail the >= 0 tests and give NoArea; a cell index of
        // exactly size is still let through, and the length test below catches any row past the
        // table.
        double cx = x / _cell, cz = z / _cell;
        if (!(cx >= 0) || !(cz >= 0) || cx >= _size + 1 || cz >= _size + 1)
            return NoArea;
        // Cells are laid out x-major. For example, with cell 10 and size 64, the point (25, 7)
        // gives cx 2.5 and cz 0.7, so the index is 2*64+0 = 128.
        int i = ((int)cx * _size) + (int)cz;
        // A z index of exactly size would land on the next row's first cell, so it is no area.
        return (int)cz < _size && i < _areas.Length ? _areas[i] : NoArea;
    }

    /// The place the game would walk you to, or null where there is none.
    ///
    /// A rectangle that holds the position wins at once; otherwise the nearest point counts,
    /// with points in another floor area set back by the penalty.
    internal int? PlaceOf(double x, double z)
    {
        // The area is worked out once for the player, and each point is then compared against it.
        int here = Area(x, z);
        int? best = null;
        double distance = double.MaxValue;
        foreach (MapPlace p in _places)
        {
            // List order decides overlaps, so the first rectangle holding the position wins and no
            // distance is weighed.
            if (p.Holds(x, z))
                return p.Id;

            double d = Math.Sqrt((x - p.X) * (x - p.X) + (z - p.Z) * (z - p.Z));
            if (Area(p.X, p.Z) != here)
                d += _penalty;
            // The strict less-than keeps the earlier point on a tie; an empty list leaves best
            // null.
            if (d < distance)
            {
                distance = d;
                best = p.Id;
            }
        }
        return best;
    }

    /// The ids the game's candidate list holds, four bytes each, or null where it cannot be read.
    internal static byte[]? CandidateIds(GuestMemory mem, ulong main, WalkPlaceRuleLayout l)
    {
        if (!l.Manager.TryResolve(mem, main, out ulong man)
            || man == 0
            || !mem.TryReadU32(man + l.Count, out uint count)
            || count > l.Slots) return null;

        var ids = new byte[count * 4];
        // A count of zero returns an empty array without touching memory.
        return count == 0 || mem.TryRead(man + l.Candidates, ids) ? ids : null;
    }

    /// Reads the places the game currently has available, each with its place and walk-to point.
    /// Null where the manager cannot be read.
    internal static MapPlaces? Read(GuestMemory mem, ulong main, WalkPlaceRuleLayout l, byte[] areas, byte[] ids)
    {
        int count = ids.Length / 4;
        // Eight bytes each: a pointer to a place record.
        var links = new byte[l.Slots * 8];
        if (!l.Manager.TryResolve(mem, main, out ulong mgr)
            || mgr == 0
            || !mem.TryRead(mgr + l.Records, links)) return null;

        // The record behind each link, keyed by its id byte; an address that will not read is skipped.
        var place = new Dictionary<int, ulong>();
        Span<byte> idByte = stackalloc byte[1];
        for (int i = 0; i < l.Slots; i++)
        {
            ulong p = BitConverter.ToUInt64(links, i * 8);
            // Null links and unreadable records are dropped; TryAdd keeps the first link seen for
            // a repeated id byte.
            if (p != 0 && mem.TryRead(p + l.Id, idByte))
                place.TryAdd(idByte[0], p);
        }

        var result = new List<MapPlace>();
        // The record is read only as far as the furthest field used.
        var raw = new byte[new[] { l.Id + 1, l.X + 4, l.Z + 4, l.Rect + 16, l.Available + 1 }.Max()];
        float F(ulong at) => BitConverter.ToSingle(raw, (int)at);
        for (int i = 0; i < count; i++)
        {
            // Each candidate is a four-byte id, matched against the one-byte ids collected above.
            int id = BitConverter.ToInt32(ids, i * 4);
            if (id == l.Skip || !place.TryGetValue(id, out ulong rec)) continue;
            if (!mem.TryRead(rec, raw)) continue;

            // Records whose availability byte is zero are left out of the result.
            if (raw[(int)l.Available] == 0) continue;
            result.Add(new MapPlace(
                id,
                X: F(l.X), Z: F(l.Z),
                XMin: F(l.Rect), XMax: F(l.Rect + 4),
                ZMin: F(l.Rect + 8), ZMax: F(l.Rect + 12)));
        }

        return new MapPlaces(result, areas, l.AreaSize, l.AreaCell, l.Penalty);
    }
}
