using System.Buffers.Binary;
using System.Numerics;

namespace FE3HAccess.Game;

/// <summary>
/// The exact walls of a finely read map, from its game files: the pieces of the placements entry,
/// each a template of the shapes entry set in place, into FineGrid's solid, door and floor meshes.
/// </summary>
/// <remarks>
/// Both entries are little-endian. The placements entry is a u32 piece count, then 36 bytes a piece:
/// the template (u32), the presence flags (u32, bit 0 set: the piece stands on this map), the
/// position (3 × f32), the yaw about the vertical axis in radians (f32, 0 keeps +z, turning toward
/// +x) and the scale (3 × f32). The shapes entry is a container as Ground reads it, a u32 part count
/// and a (u32 offset, u32 length) pair per part from the entry's start, part n being template n's
/// model: a u32 vertex count, a u32 triangle count, u32 flags (bit 0: a door), the vertices
/// (3 × f32 each) and the triangles (3 × u32 vertex indices each). An empty part has no model.
/// A door template goes to the doors; a FloorRefs one to the floors; a NotSolid one nowhere; the
/// rest stand as walls and floors alike.
/// </remarks>
internal static class FineMeshes
{
    /// <summary>
    /// The map's fine grid once built, else null: the first call on a map listed in the layout's
    /// <c>fine</c> starts its build off this thread (one at a time) and records the result in
    /// <paramref name="grids"/>. The map's files come from a RomFS folder beside <paramref name="romfs"/>
    /// when its FineMap names one, else from <paramref name="archive"/>; nothing starts while they
    /// can't be had or the seeds are none yet.
    /// </summary>
    internal static FineGrid? Grid(FineGrids grids, Archive? archive, string? romfs, WalkLayout l, WalkSnapshot s,
        bool[] pass, Func<IEnumerable<(float X, float Y, float Z)>> seeds)
    {
        if (grids.Built(s.Map, out var grid)) return grid;
        if (!l.Fine.TryGetValue(s.Map, out var fm) || grids.Busy) return null;
        // A folder the layout names is only found beside the set RomFS folder.
        var from = fm.Romfs is { } name ? string.IsNullOrWhiteSpace(romfs) ? null : new Archive(Archive.Beside(romfs.Trim(), name)) : archive;
        if (from is null) return null;
        var sd = seeds().ToList();
        if (sd.Count == 0) return null;
        int w = s.Width, h = s.Height, cell = l.CellSize;
        grids.Start(s.Map, Task.Run(() => Build(from, fm, pass, w, h, cell, sd)));
        return null;
    }

    /// <summary>The grid from the map's entries; null when an entry is missing or nothing is walkable.</summary>
    private static FineGrid? Build(Archive a, FineMap fm, bool[] pass, int w, int h, int cell,
        IEnumerable<(float X, float Y, float Z)> seeds, int world = 64000)
    {
        if (a.Entry(fm.Placements) is not { } pl || a.Entry(fm.Shapes) is not { } sh) return null;
        var (solid, doors, floors) = Meshes(pl, sh, fm);
        var ground = fm.Ground is { } g && a.Entry(g.Entry) is { } ge ? Ground.Parse(ge, g.Part) : null;
        return FineGrid.Build(solid, doors, pass, w, h, cell, seeds, world, floors,
            ground is null ? null : ground.At, fm.Dilate);
    }

    /// <summary>Every present piece's model set in place, sorted by its template's kind.</summary>
    private static (List<Mesh> Solid, List<Mesh> Doors, List<Mesh> Floors) Meshes(byte[] placements, byte[] shapes, FineMap fm)
    {
        List<Mesh> solid = [], doors = [], floors = [];
        var models = new Dictionary<int, (Mesh Mesh, bool Door)?>();
        var p = placements.AsSpan();
        int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(p);
        for (int i = 0; i < n; i++)
        {
            var r = p.Slice(4 + 36 * i, 36);
            int t = (int)BinaryPrimitives.ReadUInt32LittleEndian(r);
            if ((BinaryPrimitives.ReadUInt32LittleEndian(r[4..]) & 1) == 0) continue;
            if (!models.TryGetValue(t, out var m)) models[t] = m = Model(shapes, t);
            if (m is not { } model || !model.Door && fm.NotSolid.Contains(t)) continue;
            var mesh = Place(model.Mesh, F(r, 8), F(r, 12), F(r, 16), F(r, 20), F(r, 24), F(r, 28), F(r, 32));
            (model.Door ? doors : fm.FloorRefs.Contains(t) ? floors : solid).Add(mesh);
        }
        return (solid, doors, floors);
    }

    private static float F(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadSingleLittleEndian(b[at..]);

    // Template t's model as it is stored, null where its part is empty or absent.
    private static (Mesh Mesh, bool Door)? Model(byte[] shapes, int t)
    {
        var c = shapes.AsSpan();
        if (t < 0 || t >= BinaryPrimitives.ReadUInt32LittleEndian(c)) return null;
        int off = (int)BinaryPrimitives.ReadUInt32LittleEndian(c[(4 + 8 * t)..]);
        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(c[(8 + 8 * t)..]);
        if (len == 0) return null;
        var b = c.Slice(off, len);
        int nv = (int)BinaryPrimitives.ReadUInt32LittleEndian(b), nt = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);
        bool door = (BinaryPrimitives.ReadUInt32LittleEndian(b[8..]) & 1) != 0;
        var v = new Vector3[nv];
        for (int i = 0; i < nv; i++) v[i] = new(F(b, 12 + 12 * i), F(b, 16 + 12 * i), F(b, 20 + 12 * i));
        var tri = new int[nt * 3];
        int at = 12 + 12 * nv;
        for (int i = 0; i < tri.Length; i++)
        {
            tri[i] = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[(at + 4 * i)..]);
            // An index off the vertex list is a broken model, not a wall to build.
            if ((uint)tri[i] >= (uint)nv) throw new InvalidDataException($"shapes: template {t} has a triangle off its vertices");
        }
        return (new Mesh(v, tri), door);
    }

    // The model scaled, turned about the vertical axis and moved into place.
    private static Mesh Place(Mesh m, float x, float y, float z, float yaw, float sx, float sy, float sz)
    {
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        var v = new Vector3[m.V.Length];
        for (int i = 0; i < v.Length; i++)
        {
            var q = m.V[i] * new Vector3(sx, sy, sz);
            v[i] = new(x + c * q.X + s * q.Z, y + q.Y, z - s * q.X + c * q.Z);
        }
        return new Mesh(v, m.Tri);
    }
}
