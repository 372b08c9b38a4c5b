using System.Globalization;

using FE3HAccess.Core;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal static class BattleReader
{
    internal const int OutsideBattlePhase = 5;

    private const int GuestPage = 0x1000;

    private static long _lastSignature = long.MinValue;

    /// <summary>
    /// What the battle-phase reads need from the chain, or null when the chain does not
    /// resolve yet.
    /// </summary>
    internal static BattleSnapshot? Snapshot(GuestMemory mem, ulong main, BattleLayout l, bool prepScreen = false)
    {
        long? phase = Scalar(mem, main, l, "phase");
        // The deploy screen reports the outside-battle phase; with the prep flag it is read as
        // phase 0 so the battle reads still go ahead.
        bool prep = phase == BattleReader.OutsideBattlePhase && prepScreen;
        if (prep)
        {
            phase = 0;
        }

        // Every scalar must resolve, or the whole snapshot is null rather than partly filled.
        if (phase is null or OutsideBattlePhase ||
            !l.Tables["units"].Chain.TryResolve(mem, main, out _) ||
            Scalar(mem, main, l, "turn") is not { } turn ||
            Scalar(mem, main, l, "cursorX") is not { } x ||
            Scalar(mem, main, l, "cursorY") is not { } y ||
            Scalar(mem, main, l, "dangerShown") is not { } danger ||
            Scalar(mem, main, l, "mapCellsWide") is not { } cellsWide ||
            Scalar(mem, main, l, "mapCellsHigh") is not { } cellsHigh)
        {
            return null;
        }

        // On the deploy screen the turn scalar is the campaign's, not the battle's.
        return new((int)(prep ? 0 : turn), (int)(long)phase, (int)x, (int)y, danger != 0, (int)(cellsWide / 4), (int)(cellsHigh / 4))
        {
            Prep = prep
        };
    }

    /// <summary>
    /// Whether one of the deploy screen's widgets is up.
    /// </summary>
    internal static bool PrepScreen(BattleLayout l, IEnumerable<UiWidget> widgets) =>
        widgets.Any(w => l.PrepClasses.Contains(w.Class));

    /// <summary>
    /// A quiet screen is up, and no screen that overrides it or the battle's HUD is.
    /// </summary>
    internal static bool Quiet(BattleLayout l, IEnumerable<UiWidget> widgets) =>
        widgets.Any(w => l.QuietClasses.Contains(w.Class)) &&
        !widgets.Any(w => l.QuietUnless.Contains(w.Class) || l.HudClasses.Contains(w.Class));

    /// <summary>
    /// The units worth announcing: those not hidden, not the whole array.
    /// </summary>
    internal static IReadOnlyList<BattleUnit> Units(GuestMemory mem, ulong main, BattleLayout l) =>
        AllUnits(mem, main, l).Where(u => !u.Hidden).ToList();

    /// <summary>
    /// The whole array read, on the map or not, for a read that must know the
    /// whole roster: the search for a name, and resolving a class by id.
    /// </summary>
    internal static IReadOnlyList<BattleUnit> AllUnits(GuestMemory mem, ulong main, BattleLayout l) =>
        Slots(mem, main, l).Where(u => l.Roster is not { } r || u.Person != r.NoPerson).ToList();

    /// <summary>
    /// Empty squares when the battle runs on a roster.
    /// </summary>
    internal static IReadOnlyList<(int X, int Y)> EmptyStarts(GuestMemory mem, ulong main, BattleLayout l)
    {
        if (l.Roster is not { } r)
        {
            // Without a roster there are no open starts to report.
            return Array.Empty<(int, int)>();
        }
        return Slots(mem, main, l)
            .Where(u => u.Team == 0 && u.Person == r.NoPerson)
            .Select(u => (u.X, u.Y)).ToList();
    }

    /// <summary>
    /// The deploy screen's start list, from the units, each square with the person a
    /// start on it would carry.
    /// </summary>
    internal static IReadOnlyList<StartSquare> StartSquares(GuestMemory mem, ulong main, BattleLayout l)
    {
        if (l.Roster is not { } r)
        {
            return Array.Empty<StartSquare>();
        }
        List<StartSquare> list = [];
        foreach (BattleUnit u in Slots(mem, main, l))
        {
            if (u.Team != 0)
            {
                continue;
            }
            bool open = u.Person == r.NoPerson;
            // An occupied start is listed only when its deploy bit is set; a null from
            // DeployBitSet drops it too.
            if (!open && DeployBitSet(mem, main, l, u.Slot) is not true)
            {
                continue;
            }
            list.Add(new(u.Slot, u.X, u.Y, open ? null : u.Person));
        }
        return list;
    }

    /// <summary>
    /// The player's own units in play, less those the roster marks as adjutants.
    /// </summary>
    internal static int PlayerSlots(GuestMemory mem, ulong main, BattleLayout l) =>
        Slots(mem, main, l).Count(u =>
            u.Team == 0 && (u.Flags & 3) == 3 && (u.Flags & 32) == 0 &&
            (l.Roster is not { } r ||
            UnitField(mem, main, l, u.Slot, "prepFlags") is not { } prep ||
            (prep & r.Adjutant) == 0));

    /// <summary>
    /// A person that cannot be left out or taken off.
    /// </summary>
    internal static bool IsFixed(GuestMemory mem, ulong main, BattleLayout l, BattleUnit u) =>
        u.Team == 0 && l.Roster is { } r && u.Person != r.NoPerson &&
        DeployBitSet(mem, main, l, u.Slot) is false;

    /// <summary>The deployed bit on a slot, or null off the roster screen.</summary>
    private static bool? DeployBitSet(GuestMemory mem, ulong main, BattleLayout l, int slot) =>
        l.Roster is { DeployBit: not 0 } r && UnitField(mem, main, l, slot, "deploy") is { } bits
        ? (bits & r.DeployBit) != 0
        : null;

    private static List<BattleUnit> Slots(GuestMemory mem, ulong main, BattleLayout l)
    {
        (var list, TableRead read) = ReadUnits(mem, main, l);
        var sig = Signature(read, list);
        // The roster note is logged only when the signature changes, so an unchanged table is not
        // logged again on every poll; Interlocked keeps callers on other threads from both logging
        // one change.
        if (Interlocked.Exchange(ref _lastSignature, sig) != sig)
        {
            Log.Info(Note(read, list));
        }
        return list;
    }

    /// <summary>
    /// The records that came back, and how the table read went.
    /// </summary>
    internal static (List<BattleUnit> Units, TableRead Read) ReadUnits(GuestMemory mem, ulong main, BattleLayout l)
    {
        BattleTable t = l.Tables["units"];
        var list = new List<BattleUnit>();
        if (!t.Chain.TryResolve(mem, main, out var at))
        {
            // An unresolved table gives no units and a null address, which Note logs as
            // unresolved.
            return (list, new(null, t.Count, false, Array.Empty<int>()));
        }
        var stride = (int)t.Stride;
        var recs = new byte[stride * t.Count];
        var whole = mem.TryRead(at, recs);
        // When the whole array did not read, re-read it a page at a time and leave out
        // every record that overlaps a page that failed.
        List<int> unreadable = [];
        if (!whole)
        {
            List<(int From, int To)> holes = ReadByPage(mem, at, recs);
            for (int i = 0; i < t.Count; i++)
            {
                // A record is unreadable when its byte span [i*stride, (i+1)*stride) overlaps a
                // hole at all; with a stride of 0x200, a hole at 0x1000-0x2000 drops records 8 to
                // 15.
                if (holes.Exists(b => b.From < (i + 1) * stride && b.To > i * stride))
                {
                    unreadable.Add(i);
                }
            }
        }
        FogMap? fog = Fog.Read(mem, main, l);
        int ceb(string n, ReadOnlySpan<byte> rec) => (int)Field(rec, t.Fields[n]);
        for (int i = 0; i < t.Count; i++)
        {
            if (unreadable.Contains(i))
            {
                continue;
            }
            var rec = recs.AsSpan(i * stride, stride);
            // A zero flags field marks a free slot.
            if (ceb("flags", rec) == 0)
            {
                continue;
            }
            int size;
            LargeRule? large = l.Large;
            // A unit counts as large only when the large bit is set and the one-cell bit is clear;
            // the three bit then picks ThreeSize over Size.
            if (large is not null && (ceb(large.Large.Grid, rec) & large.Large.Bit) != 0 &&
                (ceb(large.One.Grid, rec) & large.One.Bit) == 0)
            {
                size = (ceb(large.Three.Grid, rec) & large.Three.Bit) != 0 ? large.ThreeSize : large.Size;
            }
            else
            {
                size = 1;
            }
            // The barrier bits of a large unit's cells; none when the record is too short.
            int barriers;
            // Reading four bytes at Barriers needs that much room in the record.
            if (size > 1 && large is not null && large.Barriers + 4 <= (ulong)rec.Length)
            {
                var bits = BitConverter.ToUInt32(rec.Slice((int)large.Barriers, 4));
                // Keeps only the barrier bits of the unit's own cells, one per cell: a size of 2
                // keeps the low 4 bits above BarrierBit, a size of 3 keeps 9.
                barriers = (int)(bits >> large.BarrierBit) & ((1 << size * size) - 1);
            }
            else
            {
                barriers = 0;
            }
            list.Add(new(
                ceb("slot", rec),
                ceb("team", rec),
                ceb("x", rec),
                ceb("y", rec),
                ceb("flags", rec),
                ceb("hp", rec),
                ceb("baseHp", rec),
                ceb("level", rec),
                ceb("class", rec),
                ceb("person", rec),
                ceb("name", rec))
            {
                Hidden = fog is not null && Fog.Hides(fog, l.Fog, t, rec),
                Size = size,
                Barriers = barriers
            });
        }
        return (list, new(at, t.Count, whole, unreadable));
    }

    /// <summary>Where the table was read from, and which of its records did not read.</summary>
    internal readonly record struct TableRead(ulong? At, int Count, bool Whole, IReadOnlyList<int> Unreadable);

    /// <summary>
    /// Only the read's outcome and the on-map team and person makeup are hashed, so HP, positions
    /// and cursor moves never trigger a new log line.
    /// </summary>
    internal static long Signature(TableRead read, List<BattleUnit> units)
    {
        var h = new HashCode();
        h.Add(read.At);
        h.Add(read.Whole);
        foreach (var i in read.Unreadable)
        {
            h.Add(i);
        }
        h.Add(units.Count);
        foreach (var u in units)
        {
            if (u.OnMap)
            {
                h.Add(u.Team);
                if (u.Team == 0)
                {
                    h.Add(u.Person);
                }
            }
        }
        return h.ToHashCode();
    }

    /// <summary>A log line describing the table read.</summary>
    internal static string Note(TableRead read, List<BattleUnit> units)
    {
        if (read.At is not { } at)
        {
            return "units: table unresolved.";
        }
        return TableNote(at, read.Count, read.Whole, read.Unreadable, units);
    }

    private static List<(int From, int To)> ReadByPage(GuestMemory mem, ulong at, byte[] buf)
    {
        var holes = new List<(int From, int To)>();
        // A read that crosses a page not backed by memory fails as a whole.
        for (int done = 0; done < buf.Length;)
        {
            // A chunk never crosses a page boundary: with GuestPage 0x1000, a read starting 0x1F00
            // into a page takes 0x100 bytes, and every later chunk starts on a page boundary.
            var n = (int)Math.Min(buf.Length - done, GuestPage - (int)((at + (uint)done) & (GuestPage - 1)));
            var page = buf.AsSpan(done, n);
            if (!mem.TryRead(at + (uint)done, page))
            {
                // A failed page is zeroed so no stale bytes remain, though every record
                // overlapping it is left out in any case.
                page.Clear();
                holes.Add((done, done + n));
            }
            done += n;
        }
        return holes;
    }

    private static string TableNote(ulong at, int count, bool whole, IReadOnlyList<int> unreadable, List<BattleUnit> units)
    {
        var read = whole ? "read whole" : string.Create(CultureInfo.InvariantCulture, $"{count - unreadable.Count} of {count} records read (unreadable: {Ranges(unreadable)})");
        var by = units.Where(u => u.OnMap)
            .GroupBy(u => u.Team)
            .OrderBy(g => g.Key)
            .Select(g => g.Key == 0
                ? string.Create(CultureInfo.InvariantCulture, $"team 0: {g.Count()} (persons {string.Join(", ", g.Select(u => u.Person))})")
                : string.Create(CultureInfo.InvariantCulture, $"team {g.Key}: {g.Count()}"))
            .ToList();
        // Named teams come in ascending order, and team 0 also lists its persons.
        var names = by.Count == 0 ? "no one" : string.Join("; ", by);
        return string.Create(CultureInfo.InvariantCulture, $"units: table 0x{at:X}, {read}, {units.Count} in use. On the map: {names}.");
    }

    private static string Ranges(IReadOnlyList<int> n)
    {
        // Consecutive numbers are written as a run.
        var parts = new List<string>();
        for (int i = 0; i < n.Count; i++)
        {
            int j = i;
            while (j + 1 < n.Count && n[j + 1] == n[j] + 1)
            {
                j++;
            }
            parts.Add(j == i ? n[i].ToString(CultureInfo.InvariantCulture) : string.Create(CultureInfo.InvariantCulture, $"{n[i]}-{n[j]}"));
            // Skips past the run just written; the list is assumed ascending, which the record
            // loop guarantees.
            i = j;
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// One unit's stats, read from its record.
    /// </summary>
    internal static UnitStats? Stats(GuestMemory mem, ulong main, BattleLayout l, int slot)
    {
        BattleTable t = l.Tables["units"];
        if (slot < 0 || slot >= t.Count ||
            !t.Chain.TryResolve(mem, main, out var at))
        {
            return null;
        }
        return StatsAt(mem, l, at + (uint)slot * t.Stride);
    }

    internal static UnitStats? StatsAt(GuestMemory mem, BattleLayout l, ulong record)
    {
        BattleTable t = l.Tables["units"];
        var rec = new byte[(int)t.Stride];
        if (!mem.TryRead(record, rec))
        {
            return null;
        }
        int ceb(string n) => (int)Field(rec, t.Fields[n]);
        return new(
            ceb("level"),
            ceb("exp"),
            ceb("baseHp"),
            BattleLayout.StatFields.Select(ceb).ToArray());
    }

    /// <summary>
    /// One field of a unit's record, by the name its layout gives it.
    /// </summary>
    internal static long? UnitField(GuestMemory mem, ulong main, BattleLayout l, int slot, string field)
    {
        BattleTable t = l.Tables["units"];
        if (slot < 0 || slot >= t.Count || !t.Fields.TryGetValue(field, out BattleField f) ||
            !t.Chain.TryResolve(mem, main, out var at))
        {
            return null;
        }
        return Read(mem, at + (uint)slot * t.Stride + f.Offset, f.Type);
    }

    /// <summary>
    /// The slot of the selected unit, found from the inventory it points at.
    /// </summary>
    internal static int? SelectedSlot(GuestMemory mem, ulong main, BattleLayout l)
    {
        if (Scalar(mem, main, l, "selectedUnit") is not { } inv || inv == 0)
        {
            return null;
        }
        return SlotOfInventory(mem, main, l, (ulong)inv);
    }

    internal static int? SlotOfInventory(GuestMemory mem, ulong main, BattleLayout l, ulong inventory)
    {
        // The record is the inventory's owner, found by where the inventory sits in it.
        BattleTable t = l.Tables["units"];
        if (!t.Chain.TryResolve(mem, main, out var at))
        {
            return null;
        }
        // The subtraction wraps when the inventory lies below the table, and the cast to long
        // turns that into a negative distance, which is rejected below.
        long d = (long)(inventory - l.Inventory.Offset - at);
        // The inventory must sit exactly on a record boundary inside the table; a pointer into the
        // middle of a record or past the last slot gives null.
        return d < 0 || d % (long)t.Stride != 0 || d / (long)t.Stride >= t.Count ? null : (int)(d / (long)t.Stride);
    }

    /// <summary>
    /// The adjutant slot an inventory belongs to, or null outside the adjutant slots.
    /// </summary>
    internal static int? AdjutantSlot(GuestMemory mem, ulong main, BattleLayout l, ulong inventory)
    {
        BattleTable t = l.Tables["units"];
        if (l.AdjutantSlots is not var (at0, n) || !t.Chain.TryResolve(mem, main, out var at))
        {
            return null;
        }
        long d = (long)(inventory - l.Inventory.Offset - at);
        if (d < 0 || d % (long)t.Stride != 0)
        {
            return null;
        }
        long idx = d / (long)t.Stride;
        // Only indexes within [at0, at0 + n) are adjutant slots, even though the same stride
        // arithmetic also finds ordinary slots.
        return idx < at0 || idx >= at0 + n ? null : (int)idx;
    }

    /// <summary>
    /// The address of a slot's record, adjutant slots included.
    /// </summary>
    internal static ulong? RecordOfSlot(GuestMemory mem, ulong main, BattleLayout l, int slot)
    {
        BattleTable t = l.Tables["units"];
        // Adjutant slots may run past the units table's Count, so the upper bound is widened to
        // cover them.
        int count = l.AdjutantSlots is var (a, n) ? a + n : t.Count;
        return slot < 0 || slot >= count || !t.Chain.TryResolve(mem, main, out var at)
            ? null : at + (uint)slot * t.Stride;
    }

    internal static BattleUnit? UnitAt(IReadOnlyList<BattleUnit> units, int x, int y)
    {
        foreach (BattleUnit u in units)
        {
            if (u.OnMap && u.Covers(x, y))
            {
                return u;
            }
        }
        return null;
    }

    /// <summary>
    /// The square at a position: its terrain, range and danger values, and whether it is
    /// a target or out of sight.
    /// </summary>
    internal static BattleSquare? Square(GuestMemory mem, ulong main, BattleLayout l, BattleSnapshot s, int x, int y)
    {
        long? Cell(string name)
        {
            BattleGrid g = l.Grids[name];
            return g.Chain.TryResolve(mem, main, out var grid)
                ? Read(mem, (ulong)((long)grid + (y * (long)g.RowStride) + (x * (long)g.Stride) + (long)g.Field.Offset), g.Field.Type)
                : null;
        }
        // Squares outside the snapshot's map bounds are never read.
        if (x < 0 || y < 0 || x >= s.MapWidth || y >= s.MapHeight ||
            Cell("terrain") is not { } tc || Cell("range") is not { } rc || Cell("danger") is not { } dc)
        {
            return null;
        }
        // The target bit is checked only when the pathfinder defines one and an area grid exists.
        var target = l.Pathfinder is { TargetBit: > 0 } m && l.Grids.ContainsKey("area") &&
            Cell("area") is { } ac && (ac & m.TargetBit) != 0;
        var sight = l.Fog is { } fg && Cell(fg.Grid) is { } smc && (smc & fg.Bit) != 0;
        // Without marks, any nonzero danger value counts as danger and nothing is marked.
        BattleSquare cell = l.Marks is not { } marks
            ? new((int)tc, (int)rc, dc != 0, false)
            : new((int)tc, (int)rc, (dc & marks.DangerBit) != 0, (dc & marks.MarkedBit) != 0);
        cell.Target = target;
        cell.OutOfSight = sight;
        return cell;
    }

    /// <summary>
    /// The range grid, one byte per square, row by row.
    /// </summary>
    internal static byte[]? RangeBytes(GuestMemory mem, ulong main, BattleLayout l, BattleSnapshot s) =>
        GridBytes(mem, main, l, s, "range");

    /// <summary>A whole grid, read out of its row-major block.</summary>
    internal static byte[]? GridBytes(GuestMemory mem, ulong main, BattleLayout l, BattleSnapshot s, string grid)
    {
        BattleGrid g = l.Grids[grid];
        // The height is capped at 64 and one row's cells must fit in RowStride, so the read buffer
        // stays bounded and no index runs past a row.
        if (s.MapWidth <= 0 || s.MapHeight <= 0 || s.MapHeight > 64 ||
            (ulong)(s.MapWidth * (long)g.Stride) > g.RowStride ||
            !g.Chain.TryResolve(mem, main, out var block))
        {
            return null;
        }
        var rows = new byte[(int)g.RowStride * s.MapHeight];
        if (!mem.TryRead(block, rows))
        {
            return null;
        }
        var dense = new byte[s.MapWidth * s.MapHeight];
        for (int y = 0; y < s.MapHeight; y++)
        {
            for (int x = 0; x < s.MapWidth; x++)
            {
                // Only one byte per square is taken, at the field's offset; wider field types are
                // not combined.
                dense[(y * s.MapWidth) + x] = rows[(y * (int)g.RowStride) + (x * (int)g.Stride) + (int)g.Field.Offset];
            }
        }
        return dense;
    }

    internal static long? Scalar(GuestMemory mem, ulong main, BattleLayout l, string name)
    {
        BattleScalar s = l.Scalars[name];
        return s.Chain.TryResolve(mem, main, out var at) ? Read(mem, at, s.Type) : null;
    }

    /// <summary>
    /// A scalar a game's layout need not name, reading as absent rather than failing.
    /// </summary>
    internal static long? ScalarOrNull(GuestMemory mem, ulong main, BattleLayout l, string name) =>
        !l.Scalars.ContainsKey(name) ? null : Scalar(mem, main, l, name);

    internal static long? Read(GuestMemory mem, ulong address, FieldType t)
    {
        Span<byte> buf = stackalloc byte[8];
        // Only as many bytes as the field type needs are read, at most 8.
        Span<byte> b = buf[..BattleLayout.Size(t)];
        return mem.TryRead(address, b) ? Field(b, new(0, t)) : null;
    }

    internal static long Field(ReadOnlySpan<byte> r, BattleField f)
    {
        // Field reads little-endian from the field's offset; the span must hold the type's full
        // width from there.
        ReadOnlySpan<byte> s = r[(int)f.Offset..];
        return f.Type switch
        {
            FieldType.U8 => s[0],
            FieldType.I8 => unchecked((sbyte)s[0]),
            FieldType.U16 => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s),
            FieldType.I16 => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s),
            FieldType.U32 => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(s),
            FieldType.I32 => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s),
            _ => (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(s)
        };
    }
}
