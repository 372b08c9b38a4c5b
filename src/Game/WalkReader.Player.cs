using FE3HAccess.Memory;

namespace FE3HAccess.Game;

// The player's half: where the player stands, which way the view and the avatar face, on which map.
internal sealed partial class WalkReader
{
    /// <summary>
    /// The player on a walkable map, or null when not walking: the map number and the cell grid's size
    /// (32-bit words at Info + MapNumber, Width, Height), the position from the controller record's
    /// transform (the table row's when the controller has none), the view's direction on the ground
    /// from the camera's transform toward the player (the avatar's heading when the camera reads
    /// nothing), and the avatar's heading, from Facing or else the row's yaw. The row's height and yaw
    /// are left out when the row stands more than StaleRowCells cells from the controller.
    /// </summary>
    internal WalkSnapshot? Snapshot(GuestMemory mem, ulong main)
    {
        if (!_l.Info.TryResolve(mem, main, out ulong info) || !mem.TryReadU32(info + _l.MapNumber, out uint map)
            || !_l.Maps.Contains((int)map) || !mem.TryReadU32(info + _l.Width, out uint w)
            || !mem.TryReadU32(info + _l.Height, out uint h) || w == 0 || h == 0) return null;
        var row = TablePlayer(mem, main);
        var at = _l.Player.TryResolve(mem, main, out ulong ctl) ? Position(mem, ctl) : null;
        if (at is null && row is { } r0) at = (r0.X, r0.Z);
        if (at is not { } p) return null;
        // A row left behind by a warp or a load still holds the old place: its height and yaw are not the player's.
        if (row is { } r && Math.Sqrt((r.X - p.X) * (r.X - p.X) + (r.Z - p.Z) * (r.Z - p.Z)) > StaleRowCells * _l.CellSize) row = null;
        var (hx, hz) = Facing(mem, main);
        // Yaw 0 faces +z, turning toward +x.
        if (double.IsNaN(hx) && row is { Yaw: var yaw } && !double.IsNaN(yaw)) (hx, hz) = (Math.Sin(yaw), Math.Cos(yaw));
        (double X, double Z) f = (hx, hz);
        if (_l.Camera.TryResolve(mem, main, out ulong cam) && Position(mem, cam) is { } eye)
        {
            double dx = p.X - eye.X, dz = p.Z - eye.Z, n = Math.Sqrt(dx * dx + dz * dz);
            if (n > 1e-3) f = (dx / n, dz / n);
        }
        if (double.IsNaN(f.X)) return null;
        // Off the grid's near edges is no cell: a negative position would cast to column or row 0.
        if (!(p.X >= 0) || !(p.Z >= 0)) return null;
        int cx = (int)(p.X / _l.CellSize), cz = (int)(p.Z / _l.CellSize);
        if (cx >= w || cz >= h) return null;
        return new WalkSnapshot((int)map, (int)w, (int)h, p.X, p.Z, f.X, f.Z, cz * (int)w + cx)
        {
            Y = row?.Y ?? double.NaN,
            Hx = hx,
            Hz = hz,
        };
    }

    // Whether the person has something to say: a person the layout lists as talking, or a talk entry
    // (0xFFFF is an empty one) on the record or, for a follower, on its leader's record in the slots
    // People just read.
    private bool Talks(GuestMemory mem, WalkPeople pp, int person, ulong rec)
    {
        if (pp.TalkPersons.Any(t => person >= t.Start && person <= t.End)) return true;
        if (pp.Talk is not { } talk || pp.TalkCount <= 0) return false;
        var b = new byte[2];
        // Up the leader links to the top; the cap ends a chain that loops.
        for (int hop = 0; hop < 16 && mem.TryRead(rec + pp.Leader, b); hop++)
        {
            int leader = BitConverter.ToUInt16(b);
            if (leader == pp.NoLeader || leader >= pp.LeaderSlots || leader >= _slots.Length || _slots[leader] == 0) break;
            rec = _slots[leader];
        }
        var entries = new byte[pp.TalkCount * 2];
        if (!mem.TryRead(rec + talk, entries)) return false;
        for (int i = 0; i < entries.Length; i += 2)
            if (BitConverter.ToUInt16(entries, i) != 0xFFFF) return true;
        return false;
    }
}
