/*
 * Reads free-roam state from guest memory: the player's position and yaw, the sticks, a
 * passability grid built from the map's cells, named terrain sections, map spots (objects, stairs,
 * items), people, chatter lines and warp places. Most public readers start from Passable, whose
 * returned array serves as a cache key: sections, spots and places keep the pass array they were
 * built from and rebuild when a different array comes back. Passable also keeps the raw cell bytes
 * that Build reads for region bytes, so sections depend on Passable having run first, which
 * Sections does itself. People and MapPeople share the header buffer Head fills, so flag checks on
 * a record must follow Head for that same record. Reset drops the grid and most derived caches.
 */
using System.Numerics;
using FE3HAccess.Core;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed partial class WalkReader
{
    private readonly WalkLayout _l;
    private readonly BattleLayout _b;
    private readonly PointerChain _ui;
    /// <summary>
    /// One flag per cell in row-major order, index row * Width + column, as Cell computes it.
    /// </summary>
    private bool[]? _pass;
    /// <summary>
    /// The cell records behind _pass, CellStride bytes per cell.
    /// </summary>
    private byte[]? _raw;
    /// <summary>
    /// Map number, cell array address, width and height; the grid is reused only while all four
    /// match.
    /// </summary>
    private (int, ulong, int, int) _passKey;
    private WalkSectionsView? _sections;
    /// <summary>
    /// The pass array _sections was built from, compared by reference.
    /// </summary>
    private bool[]? _sectionsPass;
    private WalkSectionMap? _sectionMap;
    private bool[]? _sectionMapPass;
    private WalkSpots? _spots;
    /// <summary>
    /// Spots are reused only for the same pass array and the same chapter byte.
    /// </summary>
    private (bool[]? Pass, int Ch) _spotsKey;
    private IReadOnlyList<WalkPlace>? _places;
    private bool[]? _placesPass;
    private WalkSectionsView? _placesSections;
    private const double StaleRowCells = 2d;
    /// <summary>
    /// Random drops take this base plus their random-table index as Record and Spot.
    /// </summary>
    internal const int RandomRecord = 1000;
    /// <summary>
    /// Reused read buffer for the people table, reallocated only when the table's byte size
    /// changes.
    /// </summary>
    private byte[]? _peopleTable;
    /// <summary>
    /// The section view the _placeSection entries belong to.
    /// </summary>
    private WalkSectionsView? _placeSectionOf;
    private byte[]? _areas;
    /// <summary>
    /// Area table address and map number; either one changing forces a reread.
    /// </summary>
    private (ulong, int) _areasKey;
    private MapPlaces? _rule;
    /// <summary>
    /// The area bytes and candidate ids _rule was read from.
    /// </summary>
    private byte[]? _ruleAreas;
    internal const string InformantWord = "quest";
    /// <summary>
    /// -1 while no places are cached.
    /// </summary>
    private int _placesMap = -1;
    private ulong[] _slots = Array.Empty<ulong>();
    /// <summary>
    /// The record prefix Head fills, sized to the furthest field the flags need.
    /// </summary>
    private byte[] _head = Array.Empty<byte>();
    private readonly Dictionary<int, int> _placeSection = new();
    private byte[] _ruleIds = Array.Empty<byte>();
    /// <summary>
    /// The last place count logged, so the log line only appears when the count changes.
    /// </summary>
    private int _placesLogged = -1;

    internal WalkReader(WalkLayout l, BattleLayout b, PointerChain uiText)
    {
        _l = l;
        _b = b;
        _ui = uiText;
    }

    internal void Reset()
    {
        // Clearing _pass makes the next Passable call rebuild, and with a new array every
        // pass-keyed cache below misses anyway.
        _pass = null;
        _raw = null;
        _places = null;
        _placesMap = -1;
        _sections = null;
        _sectionsPass = null;
        _sectionMap = null;
        _sectionMapPass = null;
        _spots = null;
    }

    // The player's position and the avatar's yaw (NaN when unknown) from the same table record.
    private (double X, double Y, double Z, double Yaw)? TablePlayer(GuestMemory mem, ulong main)
    {
        // The people table's record slot holds a pointer to the player's record; a null pointer
        // means no player yet.
        if (_l.People is not { } pp || !pp.Table.TryResolve(mem, main, out var tbl)
            || !mem.TryReadPointer(tbl + pp.Record, out ulong rec) || rec == 0)
            return null;
        Span<byte> b = stackalloc byte[12], s = stackalloc byte[2];
        if (!mem.TryRead(rec + pp.Position, b) || !mem.TryRead(rec + pp.Person, s)
            || 1u < BitConverter.ToUInt16(s)) return null;                            // A gap (65535) or a person the guest has no name for, not the player.
        // The position is three consecutive floats: x, y, z.
        double x = BitConverter.ToSingle(b[..4]), y = BitConverter.ToSingle(b[4..8]), z = BitConverter.ToSingle(b[8..12]);
        double yaw = double.NaN;
        if (pp.Yaw is { } yo && mem.TryRead(rec + yo, b[..4]))
        {
            float a = BitConverter.ToSingle(b[..4]);                                   // Radians on a signed axis; a stray field reads far outside it.
            if (float.IsFinite(a) && Math.Abs(a) <= 7f) yaw = a;
        }
        // A record at exactly x = 0 and z = 0 is taken as not yet placed.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z) || x == 0 && z == 0) return null;
        return (x, y, z, yaw);
    }

    /// <summary>The camera stick's horizontal axis, -1..1, right positive.</summary>
    internal double? CameraStick(GuestMemory mem, ulong main)
    {
        var b = new byte[4];
        // The raw 32-bit axis is scaled by 32767 and clamped, so 16384 gives about 0.5 and -32768
        // gives -1 rather than slightly below it.
        return _l.Stick is { } k && StickEntry(mem, main, k) is { } s && mem.TryRead(s + k.RightX, b)
            ? Math.Clamp(BitConverter.ToInt32(b) / 32767.0, -1, 1) : null;
    }

    /// <summary>The left stick's two axes, -1..1 each.</summary>
    internal (double Forward, double Right)? MoveStick(GuestMemory mem, ulong main)
    {
        var b = new byte[8];
        // Two adjacent 32-bit axes from LeftX, scaled like the camera stick; the first value fills
        // Forward, the second Right.
        return _l.Stick is { LeftX: { } lx } k && StickEntry(mem, main, k) is { } s && mem.TryRead(s + lx, b)
            ? (Math.Clamp(BitConverter.ToInt32(b[..4]) / 32767.0, -1, 1), Math.Clamp(BitConverter.ToInt32(b[4..]) / 32767.0, -1, 1)) : null;
    }

    // The running slot's latest-packet entry, or null: no pad, or a stream still warming up.
    private static ulong? StickEntry(GuestMemory mem, ulong main, WalkStickLayout k)
    {
        // The mask's lowest set bit picks the slot, so a mask of 0b100 reads slot 2; an empty mask
        // means no pad.
        if (!k.Npad.TryResolve(mem, main, out ulong pad) || pad == 0 || !mem.TryReadU32(pad, out uint mask) || mask == 0) return null;
        int slot = BitOperations.TrailingZeroCount(mask);
        // A slot past the known LIFO offsets falls back to the first one.
        ulong lifo = pad + k.Lifos[slot < k.Lifos.Count ? slot : 0];
        var w = new byte[8];
        // The ring is only read once its count reads 17 and its latest index lies in 0..16; the
        // entry then sits at Entries + latest * EntryStride.
        return mem.TryRead(lifo + k.Count, w) && BitConverter.ToInt64(w) == 17
            && mem.TryRead(lifo + k.Latest, w) && BitConverter.ToInt64(w) is >= 0 and < 17
            ? lifo + k.Entries + (ulong)BitConverter.ToInt64(w) * k.EntryStride : null;
    }

    // Where the avatar's model is turned, as a unit x/z pair; NaNs when unknown.
    private (double X, double Z) Facing(GuestMemory mem, ulong main)
    {
        var b = new byte[12];
        if (_l.Facing is not { } f || !f.TryResolve(mem, main, out ulong a) || !mem.TryRead(a, b))
            return (double.NaN, double.NaN);
        // Only x and z are used; the y float at bytes 4..8 is skipped before normalising.
        double x = BitConverter.ToSingle(b[0..4]), z = BitConverter.ToSingle(b[8..12]);
        double n = Math.Sqrt(x * x + z * z);
        // A vector of x = 3, z = 4 has length 5 and becomes (0.6, 0.8); lengths at or below 0.001
        // give NaNs.
        return double.IsFinite(n) && n > 1e-3 ? (x / n, z / n) : (double.NaN, double.NaN);
    }

    // A transform's translation (x, z), when its w component reads 1.
    private static (double X, double Z)? Position(GuestMemory mem, ulong p)
    {
        var b = new byte[16];
        // The w float at bytes 12..16 must be exactly 1; x is at 0 and z at 8.
        return !mem.TryRead(p, b) || BitConverter.ToSingle(b[12..16]) != 1f ? null
            : ((double)BitConverter.ToSingle(b[0..4]), (double)BitConverter.ToSingle(b[8..12]));
    }

    internal bool[]? Passable(GuestMemory mem, ulong main, WalkSnapshot s)
    {
        // The cell array's address is part of the key, so a reallocated grid is reread even on the
        // same map.
        if (!_l.Cells.TryResolve(mem, main, out ulong cur)) return null;
        var key = (s.Map, cur, s.Width, s.Height);
        // The same array instance is handed back, which downstream caches compare by reference.
        if (_pass is not null && _passKey == key) return _pass;
        int stride = (int)_l.CellStride;
        var raw = new byte[s.Width * s.Height * stride];
        if (!mem.TryRead(cur, raw)) return null;
        var ctx = new BattleContext(mem, main, _b, _ui, null);
        // Per terrain byte, so each distinct terrain is tested once per build.
        var cache = new Dictionary<int, bool>();
        bool[] p = new bool[s.Width * s.Height];
        var pass = _l.PassTerrain.TryGetValue(s.Map, out var list) ? list : Array.Empty<int>();
        // A cell passes when its terrain is in the map's own pass list or the battle rules call it
        // passable; a null from BattleMap.Passable counts as blocked.
        for (int i = 0; i < p.Length; i++)
            p[i] = cache.TryGetValue(raw[i * stride + (int)_l.CellTerrain], out bool v)
                ? v
                : cache[raw[i * stride + (int)_l.CellTerrain]] = pass.Contains(raw[i * stride + (int)_l.CellTerrain])
                    || BattleMap.Passable(ctx, raw[i * stride + (int)_l.CellTerrain], 0) == true;
        _pass = p;
        _raw = raw;                                                                   // Kept for the sections, which read the same cells.
        _passKey = key;
        return p;
    }

    /// <summary>The map's terrain sections with their names, or null while the layout has none or any name is unresolved.</summary>
    internal WalkSectionsView? Sections(GuestMemory mem, ulong main, WalkSnapshot s)
    {
        var sl = _l.Sections;
        if (sl is null) return null;
        var pass = Passable(mem, main, s);
        if (pass is null || _raw is not { } raw) return null;
        // Same pass array as the cached view: nothing about the cells changed.
        if (_sections is not null && _sectionsPass == pass) return _sections;
        // The section map is rebuilt only when the grid changed; a failed build returns null and
        // leaves the previous map in place.
        if (_sectionMap is null || _sectionMapPass != pass)
            if (Build(mem, main, s, sl, pass, raw) is { } built)
            {
                _sectionMap = built;
                _sectionMapPass = pass;
            }
            else return null;
        // The names are read again even when the section map was kept.
        var b = _sectionMap;
        var ctx = new BattleContext(mem, main, _b, _ui, null);
        var names = new string[b.Names.Count];
        for (int i = 0; i < names.Length; i++)
            if (ctx.Msg(b.Names[i]) is { } n) names[i] = n;
            else return null;
        _sections = new WalkSectionsView(b.Of, names);
        _sectionsPass = pass;
        return _sections;
    }

    // Builds the section map from every cell's region byte, with the area rectangles where the map's layout reads them.
    private WalkSectionMap? Build(GuestMemory mem, ulong main, WalkSnapshot s, WalkSectionsLayout sl, bool[] pass, byte[] raw)
    {
        // A map entry can switch the area table off and bring its own rules; maps without one read
        // areas and use the layout-wide rules.
        var (areas, rules) = sl.Maps.TryGetValue(s.Map, out var map) ? (map!.Areas, map.Rules) : (true, sl.Rules);
        var col = new List<AreaRect>();
        var rec = new byte[(int)sl.AreaStride];
        ulong list = 0;
        // When areas are off, list stays 0 and the loop below never runs.
        if (areas && !sl.Areas.TryResolve(mem, main, out list)) return null;
        for (int i = 0; areas && i < sl.AreaCount; i++)
        {
            if (!mem.TryRead(list + (ulong)i * sl.AreaStride, rec)) return null;
            // Record bytes 2, 0, 4 and 6 are read as 16-bit values and byte 8 as one byte, passed
            // with the area index in that order.
            var r = new AreaRect(i, BitConverter.ToUInt16(rec, 2), BitConverter.ToUInt16(rec, 0),
                BitConverter.ToUInt16(rec, 4), BitConverter.ToUInt16(rec, 6), rec[8]);
            // Rectangles that are not in use are dropped before sectioning.
            if (r.Used) col.Add(r);
        }
        int st = (int)_l.CellStride, region = (int)sl.Region;
        var regions = new byte[s.Width * s.Height];
        // One region byte per cell, taken from the cell record at the region offset.
        for (int i = 0; i < regions.Length; i++) regions[i] = raw[i * st + region];
        return WalkSections.Build(pass, regions, s.Width, s.Height, col, rules, sl.AreaNames);
    }

    internal WalkSpots? Spots(GuestMemory mem, ulong main, WalkSnapshot s, Func<int, string?>? itemName = null)
    {
        if (_l.Spots is not { } sp || Passable(mem, main, s) is not { } pass) return null;
        Span<byte> cb = stackalloc byte[1];
        // The chapter byte decides which spots are present, so the list is not rebuilt without it.
        if (!sp.Chapter.TryResolve(mem, main, out ulong ca) || !mem.TryRead(ca, cb))
            return _spots is { } held && _spotsKey.Pass == pass ? held : null;     // Unresolved, keep what was read.
        int ch = cb[0];
        // Neither the grid nor the chapter changed: the held list stands.
        if (_spots is not null && _spotsKey.Pass == pass && _spotsKey.Ch == ch) return _spots;
        if (!sp.Table.TryResolve(mem, main, out ulong table) || !_l.Warps.TryResolve(mem, main, out ulong warps)) return null;
        var ctx = new BattleContext(mem, main, _b, _ui, null);
        var o = new List<WalkPlace>(); var st = new List<WalkStair>(); var ite = new List<WalkPlace>();
        var type = new byte[64]; var rec = new byte[(int)sp.Stride]; var w = new byte[(int)_l.WarpStride];
        // Each record becomes at most one of: item spot, stair, or named object.
        for (int i = 0; i < sp.Count; i++)
        {
            if (!mem.TryRead(table + (ulong)i * sp.Stride, rec)) return null;
            int wx = BitConverter.ToUInt16(rec, (int)sp.X), wz = BitConverter.ToUInt16(rec, (int)sp.Z);
            if (wx == 0 && wz == 0) continue;                     // A spot the map leaves unplanted, not one at the layout origin.
            bool abyss = sp.AbyssMaps.Contains(s.Map);
            bool quest = abyss && sp.AbyssAlways is { } ia && rec[ia] == 1;          // On the Abyss maps a record may be flagged as always present.
            int mask = BitConverter.ToUInt16(rec, (int)sp.Chapters);
            bool onMap = sp.OnMap(rec[sp.Routes], s.Map);
            // For chapters above 12, every on-map spot counts except Abyss spots with a zero mask;
            // otherwise bit ch of the mask decides, so chapter 3 with mask 0b1000 is present.
            bool at = onMap && (quest || (ch > 12 ? !abyss || mask != 0 : (mask >> ch & 1) == 1));
            // Item spots are tested apart from the chapter mask, so an item record can appear even
            // when at is false.
            bool item = onMap && IsItem(mem, table, sp, rec, type);
            if (!at && !item) continue;
            // Spots outside the grid or with no passable cell within the snap distance are
            // dropped.
            if (Cell(pass, s, wx, wz) is not { } cell) continue;
            if (item)                                       // The item spots, named by their item or book.
            {
                int id = BitConverter.ToUInt16(rec, (int)sp.Item!.Value);
                // The no-item id takes its book's name when one resolves; other ids go to the
                // caller's item namer; both fall back to "Item".
                string? label = id == sp.NoItem
                    ? sp.Book is { } ba && sp.BookNames is { } bn
                        && ctx.Msg(bn.Plus(rec[ba])) is { } tn ? tn : "Item"
                    : itemName?.Invoke(id) ?? "Item";
                double ty = sp.Y is { } yo ? BitConverter.ToUInt16(rec, (int)yo) : double.NaN;
                // Item stays -1 for the no-item id so callers can tell book spots from real items.
                ite.Add(new WalkPlace(i, label, cell) { X = wx, Z = wz, Y = ty, Kind = WalkKind.Item, Spot = i, Item = id != sp.NoItem ? id : -1 });
                continue;
            }
            int labelId = rec[(int)sp.Label], warp = rec[(int)sp.Warp];
            // Label ids of 100 or above, unresolved messages and text starting with "Placeholder"
            // all leave the spot unnamed.
            string? nm = labelId < 100 && ctx.Msg(sp.LabelNames.Plus(labelId)) is { } n && !n.StartsWith("Placeholder", StringComparison.Ordinal) ? n : null;
            if (warp != 255)                                // An entrance half: pair it by the warp its record already names.
            {
                // The stair keeps both ends as cells; an out-of-range or unreadable warp, or a
                // warp cell that will not snap, drops it.
                if (warp < _l.WarpCount && mem.TryRead(warps + (ulong)warp * _l.WarpStride, w)
                    && Cell(pass, s, BitConverter.ToUInt16(w, (int)_l.WarpX), BitConverter.ToUInt16(w, (int)_l.WarpZ)) is { } wc)
                    st.Add(new WalkStair(i, cell, wc) { X = wx, Z = wz, Name = nm });
                continue;
            }
            if (nm is null && labelId == 255 && sp.Book is { } bo && rec[bo] != 255 && sp.BookNames is { } bn2 && ctx.Msg(bn2.Plus(rec[bo])) is { Length: > 0 } bnm)
                nm = bnm;                                      // No label: the book name stands in.
            if (nm is null && labelId == 255 && sp.Book is { } gb && sp.Graves.Contains(rec[gb]) && sp.GraveName is { } gnm)
                nm = ctx.Msg(gnm);                     // No label: a grave takes the grave name.
            // Objects left without any name are not listed.
            if (nm is not null) o.Add(new WalkPlace(i, nm, cell) { X = wx, Z = wz, Kind = WalkKind.Object, Spot = i });
        }
        _spots = new WalkSpots(o, st) { ItemSpots = ite };
        _spotsKey = (pass, ch);
        return _spots;
    }

    // Whether the record's type name ends with the item suffix.
    private static bool IsItem(GuestMemory mem, ulong table, WalkSpotsLayout sp, byte[] rec, byte[] type)
        => sp.ItemType is { } suffix && sp.Item is not null && TypeEndsWith(mem, table, sp, rec, type, suffix);

    // Whether the record's type name, stored after the table, ends with the given suffix.
    private static bool TypeEndsWith(GuestMemory mem, ulong table, WalkSpotsLayout sp, byte[] rec, byte[] type, string suffix)
    {
        if (sp.Type is not { } to) return false;
        int off = BitConverter.ToInt32(rec, (int)to);
        // The type offset counts from the end of the record table, Count * Stride bytes past its
        // start; zero or negative means no type.
        if (off <= 0 || !mem.TryRead(table + (ulong)sp.Count * sp.Stride + (ulong)off, type)) return false;
        // With no zero byte in the 64 read, IndexOf gives -1 and the test is false.
        int end = Array.IndexOf(type, (byte)0);
        return end > 0 && System.Text.Encoding.ASCII.GetString(type, 0, end).EndsWith(suffix, StringComparison.Ordinal);
    }

    /// <summary>The item spots whose bit is set in the spots' out bits.</summary>
    internal IReadOnlyList<WalkPlace> Items(GuestMemory mem, ulong main, WalkSpots spots)
    {
        if (spots.ItemSpots.Count == 0 || _l.Spots?.Out is not { } b || !b.TryResolve(mem, main, out ulong bits))
            return Array.Empty<WalkPlace>();
        // One bit per spot, rounded up to whole bytes.
        var raw = new byte[(_l.Spots!.Count + 7) / 8];
        if (!mem.TryRead(bits, raw)) return Array.Empty<WalkPlace>();
        // Spot 10 reads bit 2 of byte 1, low bit first.
        return spots.ItemSpots.Where(p => (raw[p.Spot / 8] >> p.Spot % 8 & 1) == 1).ToList();
    }

    /// <summary>The random drops still standing: live item objects matched to a random-spot record within two units.</summary>
    internal IReadOnlyList<WalkPlace> RandomItems(GuestMemory mem, ulong main, WalkSnapshot s)
    {
        if (_l.Spots?.Random is not { } rn || Passable(mem, main, s) is not { } pass
            || !rn.Table.TryResolve(mem, main, out ulong spotTable) || !rn.Objects.TryResolve(mem, main, out ulong reg))
            return Array.Empty<WalkPlace>();
        var raw = new byte[rn.Count * (int)rn.Stride];
        var slots = new byte[rn.Slots * 8];
        // Both the random records and the object slot pointers are read in one go each.
        if (!mem.TryRead(spotTable, raw) || !mem.TryRead(reg, slots)) return Array.Empty<WalkPlace>();
        var l = new List<WalkPlace>();
        var head = new byte[(int)rn.Position + 12];
        for (int i = 0; i < rn.Slots; i++)
        {
            ulong it = BitConverter.ToUInt64(slots, i * 8);
            // An object counts only when its first eight bytes equal main plus the class offset
            // and its model field matches the item model.
            if (it == 0 || !mem.TryRead(it, head) || BitConverter.ToUInt64(head) != main + rn.Class
                || BitConverter.ToInt32(head, (int)rn.Model) != rn.ItemModel) continue;
            float ex = BitConverter.ToSingle(head, (int)rn.Position), ey = BitConverter.ToSingle(head, (int)rn.Position + 4), ez = BitConverter.ToSingle(head, (int)rn.Position + 8);
            for (int j = 0; j < rn.Count; j++)
            {
                int o = j * (int)rn.Stride, wx = BitConverter.ToUInt16(raw, o + (int)rn.X), wz = BitConverter.ToUInt16(raw, o + (int)rn.Z);
                // A record matches when both its x and z lie within 2 units of the object; records
                // at 0, 0 are skipped.
                if (wx == 0 && wz == 0 || Math.Abs(wx - ex) > 2 || Math.Abs(wz - ez) > 2) continue;
                // The first matching record ends the search, whether or not its cell snaps.
                if (Cell(pass, s, wx, wz) is not { } cell) break;
                // The place carries the live object's position, not the record's.
                l.Add(new WalkPlace(RandomRecord + j, "Item", cell) { X = ex, Y = ey, Z = ez, Kind = WalkKind.Item, Spot = RandomRecord + j });
                break;
            }
        }
        return l;
    }

    internal bool LabelShown(GuestMemory mem, ulong main, IReadOnlyList<UiWidget> widgets, int spot)
    {
        // Spots outside the label array are never shown.
        if (_l.Labels is not { } lb || spot < 0 || spot >= lb.Count) return false;
        foreach (var w in widgets)
            if (w.Class == lb.Class)
            {
                Span<byte> a = stackalloc byte[4];
                // A label counts as shown once its alpha is above 0.5.
                return mem.TryRead(w.Address + lb.Spots + (ulong)spot * lb.Stride + lb.Alpha, a)
                    && BitConverter.ToSingle(a) > .5f;
            }
        return false;
    }

    internal List<(float X, float Y, float Z)> Seeds(GuestMemory mem, ulong main, int map)
    {
        // The seed positions of the map's spots, amiibo spots left out.
        var l = new List<(float, float, float)>();
        if (_l.Spots is not { } sp || sp.Y is not { } yo || !sp.Table.TryResolve(mem, main, out ulong table)) return l;
        var rec = new byte[(int)sp.Stride]; var type = new byte[64];
        for (int i = 0; i < sp.Count; i++)
        {
            // A failed read stops the scan and returns what was gathered so far.
            if (!mem.TryRead(table + (ulong)i * sp.Stride, rec)) break;
            int wx = BitConverter.ToUInt16(rec, (int)sp.X), wz = BitConverter.ToUInt16(rec, (int)sp.Z);
            int wy = BitConverter.ToUInt16(rec, (int)yo);
            // Unplanted records and records for other maps give no seed.
            if (wx == 0 && wz == 0 || !sp.OnMap(rec[sp.Routes], map)) continue;
            if (sp.AmiiboType is { } am && TypeEndsWith(mem, table, sp, rec, type, am)) continue;
            int off = rec[(int)sp.Warp] != 255 ? 100 : rec[(int)sp.Label] != 255 ? 0 : 20;   // Lowered by the spot's kind: warps 100, unlabelled objects 20.
            // The 16-bit height minus the offset, so a warp at height 40 seeds at -60.
            l.Add((wx, wy - off, wz));
        }
        return l;
    }

    private int? Cell(bool[] pass, WalkSnapshot s, int x, int z)
    {
        // Integer division maps world units to cells: with cell size 10, x = 125, z = 47 gives
        // column 12, row 4, index 4 * Width + 12.
        int a = x / _l.CellSize, b = z / _l.CellSize;
        // The cell is snapped to the nearest passable cell within Snap, or null when none.
        return a < s.Width && b < s.Height ? WalkRouter.Nearest(pass, s.Width, s.Height, b * s.Width + a, _l.Snap) : null;
    }

    // The record addresses of the people slots: the manager's list first, the table's slots as fallback.
    private ulong[]? Slots(GuestMemory mem, ulong main, WalkPeople pp, out bool fromManager)
    {
        fromManager = false;
        // The manager's record list wins when it resolves and reads; fromManager then lets callers
        // trust floor data.
        if (pp.Manager is { } mp && pp.ManagerSlots > 0 && mp.TryResolve(mem, main, out ulong m))
        {
            var raw = new byte[pp.ManagerSlots * 8];
            if (mem.TryRead(m + pp.ManagerRecords, raw)) { fromManager = true; var mm = new ulong[pp.ManagerSlots]; for (int i = 0; i < mm.Length; i++) mm[i] = BitConverter.ToUInt64(raw, i * 8); return mm; }
        }
        if (!pp.Table.TryResolve(mem, main, out ulong tbl)) return null;
        int size = pp.Slots * (int)pp.Stride;
        // The buffer is kept between calls and reallocated only when Slots * Stride changes.
        if (_peopleTable?.Length != size) _peopleTable = new byte[size];
        if (!mem.TryRead(tbl, _peopleTable)) return null;
        var s = new ulong[pp.Slots];
        for (int i = 0; i < s.Length; i++)
            // A slot counts only while its entry field reads its own index.
            s[i] = pp.Entry is not { } en || BitConverter.ToInt32(_peopleTable, i * (int)pp.Stride + (int)en) == i
                ? BitConverter.ToUInt64(_peopleTable, i * (int)pp.Stride + (int)pp.Record) : 0;
        return s;
    }

    // Whether the record is active, present and on the player's floor where that is known.
    private static bool OnPlayersFloor(byte[] head, WalkPeople pp, int? floor)
    {
        if (pp.Active is { } ap && head[ap] == 0) return false;         // The individual-exists byte.
        // Presence is one bit of the present byte, chosen by PresentBit.
        if (pp.Present is { } pr && (head[pr] & pp.PresentBit) == 0) return false;
        // Without a known player floor or floor offset, every record passes.
        return floor is not { } f || pp.Floor is not { } fl || BitConverter.ToInt32(head, (int)fl) == f;
    }

    private bool Head(GuestMemory mem, WalkPeople pp, ulong rec)
    {
        var marks = new[] { pp.Position + 12, pp.Person + 2, pp.Active.GetValueOrDefault() + 1, pp.Present.GetValueOrDefault() + 1, pp.QuestFlags.GetValueOrDefault() + 1, pp.Floor.GetValueOrDefault() + 4, pp.Line.GetValueOrDefault() + 2 };
        // The rule's hidden flag bytes are included, so one read covers Listed as well.
        int span = (int)(marks.Concat(_l.PlaceRule is { } rp ? rp.Hidden.Select(h => h + 1) : Enumerable.Empty<ulong>())).Max();
        // Reallocated only when the needed length changes, so _head stays valid across records.
        if (_head.Length != span) _head = new byte[span];
        return mem.TryRead(rec, _head);                           // One read of the record's prefix: every per-record flag below is a byte of it.
    }

    /// <summary>Whether free roam has the screen: no view is up and, where the layout names it, the free-roam widget is shown on its layer.</summary>
    internal static bool IsFree(WalkLayout l, IReadOnlyList<UiWidget> widgets, bool viewUp)
        => !viewUp && (l.FreeRoam is not { } hud || widgets.Any(w => w.Class == hud && (l.FreeRoamLayer is not { } fr || w.Layer == fr)));

    // Whether the record is an active person with none of the rule's hidden flags set.
    private static bool Listed(byte[] head, WalkPeople pp, WalkPlaceRuleLayout rule)
        => (pp.Active is not { } ba || head[ba] != 0) && !rule.Hidden.Any(h => (head[h] & rule.HiddenBit) != 0);

    private static int? PlayersFloor(GuestMemory mem, WalkPeople pp, ulong[] slots, bool fromManager)
    {
        // Slot 0 is taken as the player; its floor is only read from manager slots, and the people
        // loops start at slot 1.
        if (!fromManager || pp.Floor is not { } fo || slots.Length == 0 || slots[0] == 0
            || !mem.TryReadU32(slots[0] + fo, out uint f)) return null;
        return (int)f;
    }

    internal MapPlaces? Map(GuestMemory mem, ulong main, int map)
    {
        if (_l.PlaceRule is not { } pl || !pl.Areas.TryResolve(mem, main, out ulong a)) return null;
        // The area table is read again when its address or the map changes.
        if (_areas is null || _areasKey != (a, map))
        {
            // The table is AreaSize by AreaSize bytes; an all-zero table counts as not loaded.
            var ta = new byte[pl.AreaSize * pl.AreaSize];
            if (!mem.TryRead(a, ta) || Array.TrueForAll(ta, v => v == 0)) return null;
            (_areas, _areasKey) = (ta, (a, map));
        }
        var ids = MapPlaces.CandidateIds(mem, main, pl);
        if (ids is null) return null;
        // The cached places are kept while the area array is the same instance and the candidate
        // ids match element by element.
        if (_rule is not null && _ruleAreas == _areas && _ruleIds.AsSpan().SequenceEqual(ids)) return _rule;
        var m = MapPlaces.Read(mem, main, pl, _areas, ids);
        // A failed read returns null but leaves the previous cache in place.
        if (m is not null) (_rule, _ruleAreas, _ruleIds) = (m, _areas, ids);
        if (m is not null && m.Places.Count != _placesLogged)
        {
            _placesLogged = m.Places.Count;
            Log.Info($"[Walk] the map's places: {_placesLogged}");
        }
        return m;
    }

    // The section the warp record r stands in, or -1; cached per section view.
    private int PlaceSection(GuestMemory mem, ulong main, WalkSnapshot s, bool[] pass, WalkSectionsView sv, int r)
    {
        // A new section view invalidates every cached record-to-section result.
        if (!ReferenceEquals(_placeSectionOf, sv)) { _placeSection.Clear(); _placeSectionOf = sv; }
        if (_placeSection.TryGetValue(r, out int hit)) return hit;
        var rec = new byte[(int)_l.WarpStride];
        // Out-of-range records and read failures return -1 without being cached, so they are
        // retried.
        if (r < 0 || r >= _l.WarpCount || !_l.Warps.TryResolve(mem, main, out var warps)
            || !mem.TryRead(warps + (ulong)r * _l.WarpStride, rec)) return -1;
        // A warp cell that does not snap is cached as -1.
        int v = Cell(pass, s, BitConverter.ToUInt16(rec, (int)_l.WarpX), BitConverter.ToUInt16(rec, (int)_l.WarpZ)) is { } cell ? sv.At(cell) : -1;
        _placeSection[r] = v;
        return v;
    }

    // A person's display name from the persons table's name id, or the layout's animal name where the id is 0; with whether it is a crowd member and an animal.
    private (string Name, bool Crowd, bool Animal)? NameOf(GuestMemory mem, BattleContext ctx, WalkPeople pp, ulong table, long person)
    {
        var t = _b.Tables["persons"];
        if (person < 0 || person >= t.Count || !t.Fields.TryGetValue("nameId", out var f)
            || BattleReader.Read(mem, table + (ulong)person * t.Stride + f.Offset, f.Type) is not { } id) return null;
        // Name id 0 is only usable through the layout's animal table, keyed by person index.
        string? a = id == 0 && pp.Animals.TryGetValue((int)person, out string? an) ? an : null;
        if (id == 0 && a is null) return null;
        string? name = a ?? ctx.Msg(_b.Texts["person"].Plus((int)id));
        // Animals always count as crowd; other people follow the layout's crowd test on their name
        // id.
        return name is null ? null : (name, a is not null || pp.Crowd(id), a is not null);
    }

    /// <summary>The map's people with their place on the map's place grid (-1 where none).</summary>
    internal IReadOnlyList<MapPerson> MapPeople(GuestMemory mem, ulong main, int mapNumber, Func<int, string?>? quest = null)
    {
        if (_l.People is not { } pp || _l.PlaceRule is not { } rule || Map(mem, main, mapNumber) is not { } map
            || Slots(mem, main, pp, out _) is not { } slots || !_b.Tables["persons"].Chain.TryResolve(mem, main, out ulong tbl))
            return Array.Empty<MapPerson>();
        var ctx = new BattleContext(mem, main, _b, _ui, null);
        var l = new List<MapPerson>();
        // Slot 0 is skipped as the player.
        for (int i = 1; i < slots.Length; i++)
        {
            if (slots[i] == 0 || !Head(mem, pp, slots[i]) || !Listed(_head, pp, rule)) continue;
            int person = BitConverter.ToUInt16(_head, (int)pp.Person);
            if (NameOf(mem, ctx, pp, tbl, person) is not { } nm) continue;
            double px = BitConverter.ToSingle(_head, (int)pp.Position), pz = BitConverter.ToSingle(_head, (int)pp.Position + 8);
            // Non-finite positions or points outside every place give -1.
            int place = double.IsFinite(px) && double.IsFinite(pz) && map.PlaceOf(px, pz) is { } hit ? hit : -1;
            l.Add(new MapPerson(person, nm.Name, nm.Crowd,
                quest?.Invoke(person) is { } q ? q : Informant(_head, pp) ? InformantWord : null, place) { Record = slots[i] });
        }
        return l;
    }

    /// <summary>The people on the player's floor as walk places on their nearest passable cell, with their home section, line, quest word and whether they talk.</summary>
    internal IReadOnlyList<WalkPlace> People(GuestMemory mem, ulong main, WalkSnapshot s, Func<int, string?>? quest = null)
    {
        if (_l.People is not { } pp || Passable(mem, main, s) is not { } pass
            || Slots(mem, main, pp, out bool fromManager) is not { } slots)
            return Array.Empty<WalkPlace>();
        // The slot list is kept after each call.
        _slots = slots;
        // Null unless the slots came from the manager, and then every record passes the floor
        // test.
        int? floor = PlayersFloor(mem, pp, slots, fromManager);
        var map = Map(mem, main, s.Map);
        // Sections are only read when the map's places exist, since home sections come from them.
        var sections = map is not null ? Sections(mem, main, s) : null;
        var ctx = new BattleContext(mem, main, _b, _ui, null);
        // Resolved once for all records; if it fails, every record is skipped.
        bool named = _b.Tables["persons"].Chain.TryResolve(mem, main, out ulong tbl);
        var l = new List<WalkPlace>();
        for (int i = 1; i < slots.Length; i++)
        {
            ulong rec = slots[i];
            if (rec == 0 || !Head(mem, pp, rec) || fromManager && !OnPlayersFloor(_head, pp, floor)) continue;
            int person = BitConverter.ToUInt16(_head, (int)pp.Person);
            if (!named || NameOf(mem, ctx, pp, tbl, person) is not { } nm) continue;
            double x = BitConverter.ToSingle(_head, (int)pp.Position), z = BitConverter.ToSingle(_head, (int)pp.Position + 8);
            // Negative coordinates fall outside the grid and are dropped before the cell division.
            if (!double.IsFinite(x) || !double.IsFinite(z) || x < 0 || z < 0) continue;
            int a = (int)(x / _l.CellSize), b = (int)(z / _l.CellSize);
            if (a >= s.Width || b >= s.Height
                || WalkRouter.Nearest(pass, s.Width, s.Height, b * s.Width + a, _l.Snap) is not { } cell) continue;
            var p = new WalkPlace(i, nm.Name, cell) { X = x, Z = z, Y = BitConverter.ToSingle(_head, (int)pp.Position + 4), Kind = WalkKind.Person, Crowd = nm.Crowd };
            // Crowd members get no home; for others the place number is read as a warp record and
            // mapped to its section.
            p = p with { Home = !nm.Crowd && sections is not null && map!.PlaceOf(x, z) is { } place ? PlaceSection(mem, main, s, pass, sections, place) : -1 };
            // 65535 marks no line and becomes -1.
            p = p with { Line = pp.Line is { } lo && BitConverter.ToUInt16(_head, (int)lo) is var line && line != 65535 ? line : -1 };
            p = p with { Quest = quest?.Invoke(person) is { } q ? q : Informant(_head, pp) ? InformantWord : null };
            // Animals always count as talking; others are asked through Talks with their record
            // address.
            p = p with { Talks = nm.Animal || Talks(mem, pp, person, rec) };
            l.Add(p);
        }
        return l;
    }

    // Whether any of the record's quest flag bits is set.
    private static bool Informant(byte[] head, WalkPeople pp)
        => pp.QuestFlags is { } qf && (head[qf] & pp.QuestBits) != 0;

    /// <summary>The chatter line a person place carries: its file is the first group whose end lies past the record, its line the place's own.</summary>
    internal string? Bubble(GuestMemory mem, ulong main, WalkPlace p)
    {
        if (p.Line < 0 || _l.Chatter is not { } ct || !ct.Characters.TryResolve(mem, main, out ulong talk)
            || !ct.Messages.TryResolve(mem, main, out ulong msgs)
            || !mem.TryReadU32(talk + ct.Count, out uint nrec)) return null;
        // Stays at Groups when no group ends past the record.
        int file = ct.Groups;
        for (int g = 0; g < ct.Groups; g++)
        {
            if (!mem.TryReadU32(talk + ct.GroupEnds + (ulong)g * 4, out uint end)) return null;
            // An end of 0 stands for the total record count: ends 40 then 0 with 90 records put
            // record 55 in group 1.
            if ((end != 0 ? end : nrec) > p.Record) { file = g; break; }
        }
        // The line must be below the file's line count; its string pointer sits at Lines +
        // FileStride * file + Line * 8.
        if (file >= ct.Files || !mem.TryReadU32(msgs + ct.LineCounts + (ulong)file * 4, out uint nl)
            || p.Line >= nl || !mem.TryReadPointer(msgs + ct.Lines + ct.FileStride * (ulong)file + (ulong)p.Line * 8, out ulong sp) || sp == 0)
            return null;
        // At most 1024 bytes of UTF-8 are read before cleaning.
        return GameText.Clean(mem.TryReadCString(sp, 1024, TextEncoding.Utf8));
    }

    internal IReadOnlyList<WalkPlace> Places(GuestMemory mem, ulong main, WalkSnapshot s)
    {
        var pass = Passable(mem, main, s);
        if (pass is null) return Array.Empty<WalkPlace>();
        var sections = Sections(mem, main, s);             // Null when the layout has none; read before the cache check so a late section map regroups.
        // Reused only for the same map, the same pass array and the same section view instance.
        if (_places is not null && _placesMap == s.Map && _placesPass == pass && ReferenceEquals(_placesSections, sections)) return _places;
        if (!_l.Warps.TryResolve(mem, main, out ulong table)) return Array.Empty<WalkPlace>();
        var ctx = new BattleContext(mem, main, _b, _ui, null);
        // Places of one name within one section collapse to one; the result is ordered by record.
        var placesWithListed = new List<(WalkPlace Place, bool Listed)>();
        var buf = new byte[(int)_l.WarpStride];
        // A map's own record list is filtered to valid warp indices; otherwise the first
        // PlaceRecords records are scanned, capped at WarpCount.
        foreach (int i in _l.MapPlaces.TryGetValue(s.Map, out var mp) ? mp.Where(r => r >= 0 && r < _l.WarpCount) : Enumerable.Range(0, Math.Min(_l.PlaceRecords, _l.WarpCount)))
        {
            if (!mem.TryRead(table + (ulong)i * _l.WarpStride, buf)) continue;
            // The name comes from the warp's name byte added to the place-name text base; unnamed
            // records are skipped.
            if (ctx.Msg(_l.PlaceNames.Plus(buf[_l.WarpName])) is not { } nm) continue;
            // Warps whose cell will not snap to the grid are skipped.
            if (Cell(pass, s, BitConverter.ToUInt16(buf, (int)_l.WarpX), BitConverter.ToUInt16(buf, (int)_l.WarpZ)) is not { } c) continue;
            placesWithListed.Add((new WalkPlace(i, nm, c), buf[_l.WarpListed] != 0));
        }
        // Without sections every place falls in section -1, so equal names collapse across the
        // whole map; records 4 unlisted and 9 listed named alike keep 9.
        var l = placesWithListed.GroupBy(f => (Section: sections?.At(f.Place.Cell) ?? -1, f.Place.Name))
            .Select(g => g.OrderByDescending(f => f.Listed).ThenBy(f => f.Place.Record).First().Place)   // Listed names sort first, unlisted after.
            .OrderBy(p => p.Record).ToList();
        // An empty result is not cached, so the next call reads again.
        if (l.Count == 0) return Array.Empty<WalkPlace>();
        _places = l; _placesMap = s.Map; _placesPass = pass; _placesSections = sections;
        return l;
    }
}
