/*
 * Reads battle state out of guest memory through a BattleLayout. Each lookup resolves a pointer
 * chain from the main base, reads raw bytes and decodes them as little-endian values through
 * Field. Snapshot gates everything on the phase scalar and on the units table resolving. Every
 * unit query goes through Slots, which reads the whole units table with ReadUnits, falling back to
 * page-by-page reads when one bulk read fails. Slots logs a summary only when a signature of that
 * read changes. Map data comes one cell at a time from Square or one whole grid at a time from
 * GridBytes. The only shared state is _lastSignature, which is swapped atomically.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using FE3HAccess.Core;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>Reads battle scalars, map squares and the unit records out of the game's memory, following the
/// pointer chains the layout describes and pulling each fixed-size record apart field by field.</summary>
internal static class BattleReader
{
    /// <summary>The phase value that is live outside a fight.</summary>
    internal const int OutsideBattlePhase = 5;

    /// <summary>The units' team numbers: the player's army, the enemy, allies and the third army.</summary>
    internal const int TeamPlayer = 0, TeamEnemy = 1, TeamAlly = 2, TeamNeutral = 3;

    /// <summary>Flag bit 0: the unit counts in its army; without 0x2 it is not yet on the map (a reinforcement).</summary>
    internal const int FlagHiddenCounted = 0x1;

    /// <summary>
    /// Bit 2 of the optional "leftOut" field; records with it set are skipped and only counted in
    /// TableRead.LeftOut.
    /// </summary>
    private const int LeftOutBit = 1 << 2;

    /// <summary>x64 pages.</summary>
    private const int GuestPage = 4096;

    /// <summary>
    /// Signature of the last logged units read. Signature yields an int widened to long, so it can
    /// never equal long.MinValue, and the first read is therefore always logged.
    /// </summary>
    private static long _lastSignature = long.MinValue;

    /// <summary>
    /// Returns null when the phase is unreadable, when it equals OutsideBattlePhase and this is not
    /// a prep screen, when the units table does not resolve, or when any of the six further scalars
    /// fails to read. The map side counts are divided by 4, so a mapCellsWide of 128 gives MapWidth
    /// 32.
    /// </summary>
    internal static BattleSnapshot Snapshot(GuestMemory mem, ulong main, BattleLayout l, bool prepScreen = false)
    {
        long? phase = Scalar(mem, main, l, "phase");
        // Prep applies only when the game reports the outside-battle phase while the caller has
        // detected a prep screen; rewriting phase to 0 lets the check below pass, and turn is
        // reported as 0.
        bool prep = phase == OutsideBattlePhase && prepScreen;
        if (prep)
        {
            phase = 0;
        }
        if (phase == null || phase == OutsideBattlePhase || !l.Tables["units"].Chain.TryResolve(mem, main, out _))
        {
            return null;
        }
        long? turn = Scalar(mem, main, l, "turn");
        long? cursorX = Scalar(mem, main, l, "cursorX");
        long? cursorY = Scalar(mem, main, l, "cursorY");
        long? dangerShown = Scalar(mem, main, l, "dangerShown");
        long? wide = Scalar(mem, main, l, "mapCellsWide");
        long? high = Scalar(mem, main, l, "mapCellsHigh");
        if (turn == null || cursorX == null || cursorY == null || dangerShown == null || wide == null || high == null)
        {
            return null;
        }
        return new BattleSnapshot(
            prep ? 0 : (int)turn.Value,
            (int)phase.Value,
            (int)cursorX.Value,
            (int)cursorY.Value,
            dangerShown.Value != 0,
            (int)(wide.Value / 4),
            (int)(high.Value / 4))
        {
            Prep = prep
        };
    }

    internal static bool PrepScreen(BattleLayout l, IEnumerable<UiWidget> widgets)
    {
        return widgets.Any(w => l.PrepClasses.Contains(w.Class));
    }

    /// <summary>
    /// True only when at least one widget has a quiet class and none has a QuietUnless or HUD
    /// class; widgets may be enumerated twice.
    /// </summary>
    internal static bool Quiet(BattleLayout l, IEnumerable<UiWidget> widgets)
    {
        return widgets.Any(w => l.QuietClasses.Contains(w.Class))
            && !widgets.Any(w => l.QuietUnless.Contains(w.Class) || l.HudClasses.Contains(w.Class));
    }

    /// <summary>
    /// Same as AllUnits, minus the units that fog marks Hidden.
    /// </summary>
    internal static IReadOnlyList<BattleUnit> Units(GuestMemory mem, ulong main, BattleLayout l)
    {
        return AllUnits(mem, main, l).Where(u => !u.Hidden).ToList();
    }

    /// <summary>
    /// When the layout has a roster, slots holding roster.NoPerson are dropped; without a roster
    /// every in-use slot is kept.
    /// </summary>
    internal static IReadOnlyList<BattleUnit> AllUnits(GuestMemory mem, ulong main, BattleLayout l)
    {
        return Slots(mem, main, l).Where(u => l.Roster is not { } roster || u.Person != roster.NoPerson).ToList();
    }

    /// <summary>
    /// Positions of player-team slots that hold NoPerson; empty when there is no roster.
    /// </summary>
    internal static IReadOnlyList<(int, int)> EmptyStarts(GuestMemory mem, ulong main, BattleLayout l)
    {
        if (l.Roster is not { } roster)
        {
            return Array.Empty<(int, int)>();
        }
        return Slots(mem, main, l)
            .Where(u => u.Team == TeamPlayer && u.Person == roster.NoPerson)
            .Select(u => (u.X, u.Y))
            .ToList();
    }

    /// <summary>
    /// Keeps player-team slots that are either empty or have their deploy bit set. An occupied slot
    /// whose deploy bit is unknown (null) is left out, because the test is != true. Person is null
    /// for empty slots.
    /// </summary>
    internal static IReadOnlyList<StartSquare> StartSquares(GuestMemory mem, ulong main, BattleLayout l)
    {
        if (l.Roster is not { } roster)
        {
            return Array.Empty<StartSquare>();
        }
        var starts = new List<StartSquare>();
        foreach (BattleUnit u in Slots(mem, main, l))
        {
            if (u.Team != TeamPlayer)
            {
                continue;
            }
            bool empty = u.Person == roster.NoPerson;
            if (!empty && DeployBitSet(mem, main, l, u.Slot) != true)
            {
                continue;
            }
            starts.Add(new StartSquare(u.Slot, u.X, u.Y, empty ? null : u.Person));
        }
        return starts;
    }

    /// <summary>
    /// Counts player-team units whose flags have bits 0 and 1 both set and bit 0x20 clear. With a
    /// roster and a readable prepFlags, units carrying any Adjutant bit are excluded; this costs
    /// one extra memory read per candidate unit.
    /// </summary>
    internal static int PlayerSlots(GuestMemory mem, ulong main, BattleLayout l)
    {
        return Slots(mem, main, l).Count(u =>
        {
            if (u.Team != TeamPlayer || (u.Flags & 3) != 3 || (u.Flags & 0x20) != 0)
            {
                return false;
            }
            if (l.Roster is { } roster && UnitField(mem, main, l, u.Slot, "prepFlags") is long prepFlags)
            {
                return (prepFlags & roster.Adjutant) == 0;
            }
            return true;
        });
    }

    /// <summary>
    /// An occupied player slot is fixed only when its deploy bit reads as clear; an unknown bit
    /// (null) does not count as fixed.
    /// </summary>
    internal static bool IsFixed(GuestMemory mem, ulong main, BattleLayout l, BattleUnit u)
    {
        return u.Team == TeamPlayer
            && l.Roster is { } roster
            && u.Person != roster.NoPerson
            && DeployBitSet(mem, main, l, u.Slot) == false;
    }

    /// <summary>
    /// Three-valued: null when there is no roster, the deploy bit is 0, or the "deploy" field is
    /// missing or unreadable.
    /// </summary>
    private static bool? DeployBitSet(GuestMemory mem, ulong main, BattleLayout l, int slot)
    {
        if (l.Roster is { } roster && roster.DeployBit != 0 && UnitField(mem, main, l, slot, "deploy") is long deploy)
        {
            return (deploy & roster.DeployBit) != 0;
        }
        return null;
    }

    /// <summary>
    /// Interlocked.Exchange stores the new signature and returns the old one in a single step, so a
    /// change is logged by the caller that first stores it.
    /// </summary>
    private static List<BattleUnit> Slots(GuestMemory mem, ulong main, BattleLayout l)
    {
        var (units, read) = ReadUnits(mem, main, l);
        long signature = Signature(read, units);
        if (Interlocked.Exchange(ref _lastSignature, signature) != signature)
        {
            Log.Info(Note(read, units));
        }
        return units;
    }

    /// <summary>
    /// An unresolved chain yields an empty list with At null. Otherwise all Count * Stride bytes
    /// are read at once. If that fails, ReadByPage fills what it can, and each record touching a
    /// hole is listed as unreadable and skipped. Records whose flags are 0 are treated as empty
    /// slots.
    /// </summary>
    internal static (List<BattleUnit>, TableRead) ReadUnits(GuestMemory mem, ulong main, BattleLayout l)
    {
        BattleTable t = l.Tables["units"];
        var units = new List<BattleUnit>();
        if (!t.Chain.TryResolve(mem, main, out ulong at))
        {
            return (units, new TableRead(null, t.Count, false, Array.Empty<int>()));
        }
        int stride = (int)t.Stride;
        var buf = new byte[stride * t.Count];
        bool whole = mem.TryRead(at, buf);
        var unreadable = new List<int>();
        if (!whole)
        {
            List<(int Start, int End)> holes = ReadByPage(mem, at, buf);
            for (int i = 0; i < t.Count; i++)
            {
                // Half-open overlap test. With stride 0x100 and a hole at [4096, 8192), record 15
                // spans [3840, 4096) and is kept, while record 16 spans [4096, 4352) and is marked
                // unreadable.
                if (holes.Exists(h => h.Start < (i + 1) * stride && h.End > i * stride))
                {
                    unreadable.Add(i);
                }
            }
        }

        // Decoded values are truncated to int.
        int Get(string name, ReadOnlySpan<byte> rec) => (int)Field(rec, t.Fields[name]);

        // Fog is read once per table read and then applied to each record's Hidden.
        FogMap fog = Fog.Read(mem, main, l);
        int leftOut = 0;
        for (int n = 0; n < t.Count; n++)
        {
            if (unreadable.Contains(n))
            {
                continue;
            }
            ReadOnlySpan<byte> rec = buf.AsSpan(n * stride, stride);
            if (Get("flags", rec) == 0)
            {
                continue;
            }
            if (t.Fields.TryGetValue("leftOut", out BattleField leftOutField) && (Field(rec, leftOutField) & LeftOutBit) != 0)
            {
                leftOut++;
                continue;
            }
            LargeRule large = l.Large;
            // Each rule entry is a (field name, mask) pair. A unit is multi-square when the Large
            // bit is set and the One bit is clear. It then takes ThreeSize if the Three bit is
            // set, otherwise Size; every other unit has size 1.
            int size = large != null
                && (Get(large.Large.Item1, rec) & large.Large.Item2) != 0
                && (Get(large.One.Item1, rec) & large.One.Item2) == 0
                ? (Get(large.Three.Item1, rec) & large.Three.Item2) != 0 ? large.ThreeSize : large.Size
                : 1;
            int barriers = 0;
            // Read only for multi-square units, and only when the 4-byte word lies inside the
            // record. The word is shifted right (unsigned) by BarrierBit and masked to size * size
            // bits; for size 2 the mask is (1 << 4) - 1 = 0xF.
            if (size > 1 && l.Large is { } rule && rule.Barriers + 4ul <= (ulong)rec.Length)
            {
                barriers = ((int)BitConverter.ToUInt32(rec.Slice((int)rule.Barriers, 4)) >>> rule.BarrierBit) & ((1 << size * size) - 1);
            }
            units.Add(new BattleUnit(
                Get("slot", rec),
                Get("team", rec),
                Get("x", rec),
                Get("y", rec),
                Get("flags", rec),
                Get("hp", rec),
                Get("baseHp", rec),
                Get("level", rec),
                Get("class", rec),
                Get("person", rec),
                Get("name", rec))
            {
                Hidden = fog != null && Fog.Hides(fog, l.Fog, t, rec),
                Size = size,
                Barriers = barriers
            });
        }
        return (units, new TableRead(at, t.Count, whole, unreadable) { LeftOut = leftOut });
    }

    /// <summary>
    /// Hashes where and how the table was read, the unreadable indices, the unit count, and each
    /// on-map unit's team, plus the person for player units. Positions and HP do not feed the hash,
    /// so ordinary movement does not trigger a new log line.
    /// </summary>
    internal static long Signature(TableRead read, List<BattleUnit> units)
    {
        var hash = new HashCode();
        hash.Add(read.At);
        hash.Add(read.Whole);
        hash.Add(read.LeftOut);
        foreach (int n in read.Unreadable)
        {
            hash.Add(n);
        }
        hash.Add(units.Count);
        foreach (BattleUnit u in units)
        {
            if (!u.OnMap)
            {
                continue;
            }
            hash.Add(u.Team);
            if (u.Team == TeamPlayer)
            {
                hash.Add(u.Person);
            }
        }
        return hash.ToHashCode();
    }

    internal static string Note(TableRead read, List<BattleUnit> units)
    {
        // At is null only when the chain failed to resolve in ReadUnits.
        if (read.At is not ulong at)
        {
            return "units: table unresolved.";
        }
        return TableNote(at, read.Count, read.Whole, read.Unreadable, units, read.LeftOut);
    }

    /// <summary>
    /// Splits the read so that no chunk crosses a 4096-byte boundary. For at = 0x1F80 and a
    /// 0x300-byte buffer, the chunks are 0x80 bytes (up to 0x2000) and then 0x280. Failed chunks
    /// are zeroed and returned as [start, end) offsets into buf.
    /// </summary>
    private static List<(int Start, int End)> ReadByPage(GuestMemory mem, ulong at, byte[] buf)
    {
        var holes = new List<(int Start, int End)>();
        int done = 0;
        while (done < buf.Length)
        {
            // (at + done) & 4095 is the offset within the current page, so the chunk runs to the
            // page end or to the buffer end, whichever comes first.
            int chunk = (int)Math.Min((ulong)(buf.Length - done), (ulong)GuestPage - ((at + (ulong)done) & (GuestPage - 1)));
            Span<byte> part = buf.AsSpan(done, chunk);
            if (!mem.TryRead(at + (ulong)done, part))
            {
                part.Clear();
                holes.Add((done, done + chunk));
            }
            done += chunk;
        }
        return holes;
    }

    private static string TableNote(ulong at, int count, bool whole, IReadOnlyList<int> unreadable, List<BattleUnit> units, int leftOut)
    {
        string how = whole
            ? "read whole"
            : string.Create(CultureInfo.InvariantCulture, $"{count - unreadable.Count} of {count} records read (unreadable: {Ranges(unreadable)})");
        // Only on-map units are grouped, by ascending team; the player team also lists its person
        // numbers.
        List<string> teams = units
            .Where(u => u.OnMap)
            .GroupBy(u => u.Team)
            .OrderBy(g => g.Key)
            .Select(g => g.Key != 0
                ? string.Create(CultureInfo.InvariantCulture, $"team {g.Key}: {g.Count()}")
                : string.Create(CultureInfo.InvariantCulture, $"team 0: {g.Count()} (persons {string.Join(", ", g.Select(u => u.Person))})"))
            .ToList();
        string onMap = teams.Count == 0 ? "no one" : string.Join("; ", teams);
        string left = leftOut > 0 ? string.Create(CultureInfo.InvariantCulture, $", {leftOut} left out") : "";
        return string.Create(CultureInfo.InvariantCulture, $"units: table 0x{at:X}, {how}, {units.Count} in use{left}. On the map: {onMap}.");
    }

    /// <summary>
    /// Collapses runs of consecutive values and expects ascending input, which ReadUnits provides.
    /// For example, [3, 4, 5, 9] becomes "3-5, 9".
    /// </summary>
    private static string Ranges(IReadOnlyList<int> n)
    {
        var parts = new List<string>();
        int start = 0;
        while (start < n.Count)
        {
            int end = start;
            while (end + 1 < n.Count && n[end + 1] == n[end] + 1)
            {
                end++;
            }
            parts.Add(end != start
                ? string.Create(CultureInfo.InvariantCulture, $"{n[start]}-{n[end]}")
                : n[start].ToString(CultureInfo.InvariantCulture));
            start = end + 1;
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Rejects slots outside the table before computing the record address for StatsAt.
    /// </summary>
    internal static UnitStats Stats(GuestMemory mem, ulong main, BattleLayout l, int slot)
    {
        BattleTable t = l.Tables["units"];
        if (slot < 0 || slot >= t.Count || !t.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        return StatsAt(mem, l, at + (ulong)slot * t.Stride);
    }

    /// <summary>
    /// Reads one whole record; the stat array follows the order of BattleLayout.StatFields.
    /// </summary>
    internal static UnitStats StatsAt(GuestMemory mem, BattleLayout l, ulong record)
    {
        BattleTable t = l.Tables["units"];
        var rec = new byte[(int)t.Stride];
        if (!mem.TryRead(record, rec))
        {
            return null;
        }

        int Get(string name) => (int)Field(rec, t.Fields[name]);

        return new UnitStats(Get("level"), Get("exp"), Get("baseHp"), BattleLayout.StatFields.Select(Get).ToArray());
    }

    /// <summary>
    /// Returns null for an out-of-range slot, a field the layout lacks, an unresolved chain, or a
    /// failed read.
    /// </summary>
    internal static long? UnitField(GuestMemory mem, ulong main, BattleLayout l, int slot, string field)
    {
        BattleTable t = l.Tables["units"];
        if (slot < 0 || slot >= t.Count || !t.Fields.TryGetValue(field, out BattleField f) || !t.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        return Read(mem, at + (ulong)slot * t.Stride + f.Offset, f.Type);
    }

    internal static int? SelectedSlot(GuestMemory mem, ulong main, BattleLayout l)
    {
        // The selectedUnit scalar holds an address, and 0 means nothing is selected.
        if (Scalar(mem, main, l, "selectedUnit") is not long inventory || inventory == 0)
        {
            return null;
        }
        return SlotOfInventory(mem, main, l, (ulong)inventory);
    }

    /// <summary>
    /// Maps an inventory address back to its slot by removing Inventory.Offset and the table base.
    /// With base 0x1000, stride 0x200 and offset 0x50, address 0x1450 gives 0x400 and so slot 2. An
    /// address below the table wraps in ulong and turns negative as long, so it is rejected.
    /// </summary>
    internal static int? SlotOfInventory(GuestMemory mem, ulong main, BattleLayout l, ulong inventory)
    {
        BattleTable t = l.Tables["units"];
        if (!t.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        long offset = (long)(inventory - l.Inventory.Offset - at);
        if (offset < 0 || offset % (long)t.Stride != 0 || offset / (long)t.Stride >= t.Count)
        {
            return null;
        }
        return (int)(offset / (long)t.Stride);
    }

    /// <summary>
    /// Uses the same arithmetic as SlotOfInventory, but accepts only slots in [first, first +
    /// count) and does not check them against t.Count.
    /// </summary>
    internal static int? AdjutantSlot(GuestMemory mem, ulong main, BattleLayout l, ulong inventory)
    {
        BattleTable t = l.Tables["units"];
        if (l.AdjutantSlots is not { } range || !t.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        var (first, count) = range;
        long offset = (long)(inventory - l.Inventory.Offset - at);
        if (offset < 0 || offset % (long)t.Stride != 0)
        {
            return null;
        }
        long slot = offset / (long)t.Stride;
        if (slot < first || slot >= first + count)
        {
            return null;
        }
        return (int)slot;
    }

    internal static ulong? RecordOfSlot(GuestMemory mem, ulong main, BattleLayout l, int slot)
    {
        BattleTable t = l.Tables["units"];
        // When adjutant slots are defined, the upper bound is first + count rather than the
        // table's Count.
        int slots = l.AdjutantSlots is { } range ? range.Item1 + range.Item2 : t.Count;
        if (slot < 0 || slot >= slots || !t.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        return at + (ulong)slot * t.Stride;
    }

    /// <summary>
    /// Returns the first on-map unit in list order whose footprint covers the square.
    /// </summary>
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
    /// Coordinates are bounded by the snapshot's map size. Each Cell read is at base + y *
    /// RowStride + x * Stride + field offset. The square is null if terrain, range or danger fails
    /// to read; every other grid is optional.
    /// </summary>
    internal static BattleSquare? Square(GuestMemory mem, ulong main, BattleLayout l, BattleSnapshot s, int x, int y)
    {
        long? Cell(string name)
        {
            BattleGrid g = l.Grids[name];
            if (!g.Chain.TryResolve(mem, main, out ulong at))
            {
                return null;
            }
            return Read(mem, (ulong)((long)at + y * (long)g.RowStride + x * (long)g.Stride + (long)g.Field.Offset), g.Field.Type);
        }

        if (x < 0 || y < 0 || x >= s.MapWidth || y >= s.MapHeight)
        {
            return null;
        }
        long? terrain = Cell("terrain");
        long? range = Cell("range");
        long? danger = Cell("danger");
        if (terrain == null || range == null || danger == null)
        {
            return null;
        }

        bool openDoor = false;
        // When the area cell has the changed bit, altTerrain replaces terrain. OpenDoor records
        // whether the terrain before the swap is in DoorTerrains.
        if (l.ChangedBit is int changed
            && l.Grids.ContainsKey("altTerrain")
            && l.Grids.ContainsKey("area")
            && Cell("area") is long area
            && (area & changed) != 0
            && Cell("altTerrain") is long alt)
        {
            openDoor = l.DoorTerrains.Contains((int)terrain.Value);
            terrain = alt;
        }

        bool target = l.Pathfinder is { } path
            && path.TargetBit > 0
            && l.Grids.ContainsKey("area")
            && Cell("area") is long targetArea
            && (targetArea & path.TargetBit) != 0;

        bool outOfSight = l.Fog is { } fog && Cell(fog.Grid) is long sight && (sight & fog.Bit) != 0;

        int? siegeUses = null;
        if (l.Numbers is { } numbers
            && numbers.List("siegeTerrains").Contains((int)terrain.Value)
            && l.Grids.ContainsKey("siegeUses")
            && Cell("siegeUses") is long uses)
        {
            // Subtracts siegeUsesFrom and wraps to 16 bits, and anything at or above
            // siegeUsesLimit reports 0. With a base of 10 and a cell value of 7, -3 wraps to
            // 65533, which becomes 0 unless the limit is higher.
            int left = (ushort)(uses - numbers.Int("siegeUsesFrom"));
            siegeUses = left < numbers.Int("siegeUsesLimit") ? left : 0;
        }

        // Without Marks, any nonzero danger value counts as danger and nothing is marked; with
        // Marks, danger and marked are separate bits.
        BattleSquare square = l.Marks is not { } marks
            ? new BattleSquare((int)terrain.Value, (int)range.Value, danger.Value != 0, false)
            : new BattleSquare((int)terrain.Value, (int)range.Value, (danger.Value & marks.DangerBit) != 0, (danger.Value & marks.MarkedBit) != 0);
        return square with { Target = target, OutOfSight = outOfSight, OpenDoor = openDoor, SiegeUses = siegeUses };
    }

    internal static byte[] RangeBytes(GuestMemory mem, ulong main, BattleLayout l, BattleSnapshot s)
    {
        return GridBytes(mem, main, l, s, "range");
    }

    /// <summary>
    /// Returns null for an empty map, a map taller than MaxMapSide, rows too narrow for the width,
    /// an unresolved chain, or a failed read. All rows are fetched in one read. The terrain grid
    /// goes through CurrentTerrain for each cell; other grids keep only the first byte of their
    /// field.
    /// </summary>
    internal static byte[] GridBytes(GuestMemory mem, ulong main, BattleLayout l, BattleSnapshot s, string grid)
    {
        BattleGrid g = l.Grids[grid];
        if (s.MapWidth <= 0
            || s.MapHeight <= 0
            || s.MapHeight > BattleMap.MaxMapSide
            || (ulong)(s.MapWidth * (long)g.Stride) > g.RowStride
            || !g.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        int rowStride = (int)g.RowStride;
        int stride = (int)g.Stride;
        var raw = new byte[rowStride * s.MapHeight];
        if (!mem.TryRead(at, raw))
        {
            return null;
        }
        var cells = new byte[s.MapWidth * s.MapHeight];
        for (int row = 0; row < s.MapHeight; row++)
        {
            for (int col = 0; col < s.MapWidth; col++)
            {
                int start = row * rowStride + col * stride;
                cells[row * s.MapWidth + col] = grid == "terrain"
                    ? (byte)CurrentTerrain(l, raw.AsSpan(start))
                    : raw[start + (int)g.Field.Offset];
            }
        }
        return cells;
    }

    /// <summary>
    /// The span starts at this cell, and the area and altTerrain fields are read at their own
    /// offsets within those same bytes. The result is the alternate terrain when the changed bit is
    /// set.
    /// </summary>
    internal static int CurrentTerrain(BattleLayout l, ReadOnlySpan<byte> square)
    {
        BattleGrid terrain = l.Grids["terrain"];
        if (l.ChangedBit is int changed
            && l.Grids.TryGetValue("area", out BattleGrid area)
            && l.Grids.TryGetValue("altTerrain", out BattleGrid alt)
            && (Field(square, area.Field) & changed) != 0)
        {
            return (int)Field(square, alt.Field);
        }
        return (int)Field(square, terrain.Field);
    }

    /// <summary>
    /// Uses the layout's indexer for the name; ScalarOrNull first checks that the name exists.
    /// </summary>
    internal static long? Scalar(GuestMemory mem, ulong main, BattleLayout l, string name)
    {
        BattleScalar scalar = l.Scalars[name];
        if (!scalar.Chain.TryResolve(mem, main, out ulong at))
        {
            return null;
        }
        return Read(mem, at, scalar.Type);
    }

    internal static long? ScalarOrNull(GuestMemory mem, ulong main, BattleLayout l, string name)
    {
        if (!l.Scalars.ContainsKey(name))
        {
            return null;
        }
        return Scalar(mem, main, l, name);
    }

    /// <summary>
    /// Reads BattleLayout.Size(t) bytes into an 8-byte stack buffer and decodes them at offset 0,
    /// so a size above 8 cannot fit.
    /// </summary>
    internal static long? Read(GuestMemory mem, ulong address, FieldType t)
    {
        Span<byte> buf = stackalloc byte[8];
        Span<byte> bytes = buf.Slice(0, BattleLayout.Size(t));
        if (!mem.TryRead(address, bytes))
        {
            return null;
        }
        return Field(bytes, new BattleField(0, t));
    }

    /// <summary>
    /// Signed types are sign-extended and unsigned ones zero-extended. Any other type reads 8 bytes
    /// unsigned and reinterprets them as long, so values above long.MaxValue come out negative.
    /// </summary>
    internal static long Field(ReadOnlySpan<byte> r, BattleField f)
    {
        ReadOnlySpan<byte> v = r.Slice((int)f.Offset);
        switch (f.Type)
        {
            case FieldType.U8:
                return v[0];
            case FieldType.I8:
                return (sbyte)v[0];
            case FieldType.U16:
                return BinaryPrimitives.ReadUInt16LittleEndian(v);
            case FieldType.I16:
                return BinaryPrimitives.ReadInt16LittleEndian(v);
            case FieldType.U32:
                return BinaryPrimitives.ReadUInt32LittleEndian(v);
            case FieldType.I32:
                return BinaryPrimitives.ReadInt32LittleEndian(v);
            default:
                return (long)BinaryPrimitives.ReadUInt64LittleEndian(v);
        }
    }

    /// <summary>
    /// At is null when the chain did not resolve; Unreadable holds the indices of records that were
    /// skipped.
    /// </summary>
    internal readonly record struct TableRead(ulong? At, int Count, bool Whole, IReadOnlyList<int> Unreadable)
    {
        internal int LeftOut { get; init; }
    }
}
