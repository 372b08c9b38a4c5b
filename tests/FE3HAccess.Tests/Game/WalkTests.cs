/*
 * Tests WalkReader, WalkNavigator, SpotTurns, WallTones and the fine wall grid on hand-written
 * memory. Memory writes map info, player and camera pointers, a cell grid, warps and one message
 * table at the addresses Json names relative to Main. Battle supplies empty terrain tables. Fine
 * builds one FineGrid lazily, in the background from a temp archive, and waits for it; every test
 * that uses the grid shares that one build.
 */
using System.Buffers.Binary;
using System.Text.Json;
using FE3HAccess.Game;
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Game;

public class WalkTests
{
    /// <summary>
    /// Targets of the pointers that Memory writes at Main plus the layout's bases.
    /// </summary>
    private const ulong Main = 0x8000_0000, Ctl = 0x9000_0000, Cam = 0x9000_1000, Cells = 0x9000_2000,
        Warps = 0x9000_3000, Text = 0x9000_4000;

    // Map 5, 8 by 8 cells of 100; the fine walls of map 5 in archive entries 0 and 1.
    private const string Json = """
        { "player": { "base": "0x200", "offsets": ["0x0"] }, "camera": { "base": "0x210", "offsets": ["0x0"] },
          "facing": { "base": "0x220", "offsets": [] }, "info": { "base": "0x100", "offsets": [] },
          "mapNumber": "0x0", "width": "0x4", "height": "0x8",
          "cells": { "base": "0x300", "offsets": ["0x0"] }, "cellStride": "0x2", "cellTerrain": "0x0", "cellSize": 100,
          "maps": [5], "passTerrain": { "5": [1] },
          "warps": { "base": "0x400", "offsets": ["0x0"] }, "warpCount": 3, "warpStride": "0x8",
          "warpX": "0x0", "warpZ": "0x2", "warpListed": "0x4", "warpName": "0x5", "placeNames": [0, 0], "snap": 2,
          "fine": { "5": { "placements": 0, "shapes": 1 } } }
        """;

    private static WalkLayout Layout() => WalkLayout.Parse(JsonDocument.Parse(Json).RootElement);

    private static BattleLayout Battle()
    {
        // No terrain rows: a terrain the walk doesn't list reads as a wall.
        var none = new BattleTable(new PointerChain(0x600, []), 0, 4, new Dictionary<string, BattleField>());
        return new BattleLayout
        {
            Scalars = new Dictionary<string, BattleScalar>(), Grids = new Dictionary<string, BattleGrid>(),
            Tables = new Dictionary<string, BattleTable> { ["terrainData"] = none, ["moveCosts"] = none },
            Texts = new Dictionary<string, MsgRef>(), PlayerName = new PointerChain(0x610, []),
            Inventory = new BattleInventory(0, 8, 1, 0), HudClasses = [],
        };
    }

    private static GuestMemory Memory(uint map)
    {
        // The info block at Main+0x100 holds the map number, width 8 and height 8.
        var f = new FakeProcess().WriteU32(Main + 0x100, map).WriteU32(Main + 0x104, 8).WriteU32(Main + 0x108, 8)
            .WritePtr(Main + 0x200, Ctl).WritePtr(Main + 0x210, Cam).WritePtr(Main + 0x300, Cells)
            .WritePtr(Main + 0x400, Warps).WritePtr(Main + 0x500, Text)
            .WriteF32(Main + 0x220, 1).WriteF32(Main + 0x228, 0);                      // The avatar faces +x.
        // The player at (250, 350), the camera behind it at (250, 150): the view looks along +z.
        f.WriteF32(Ctl, 250).WriteF32(Ctl + 8, 350).WriteF32(Ctl + 12, 1);
        f.WriteF32(Cam, 250).WriteF32(Cam + 8, 150).WriteF32(Cam + 12, 1);
        // Every cell walkable (terrain 1) but column 7 of rows 0 and 1.
        for (int c = 0; c < 64; c++) f.Write(Cells + (ulong)c * 2, [(byte)(c % 8 == 7 && c / 8 < 2 ? 0 : 1)]);
        // Warps: Chapel at (150, 150), Gate at (650, 650), one whose name entry is missing.
        (ushort X, ushort Z, byte Name)[] warps = [(150, 150, 0), (650, 650, 1), (350, 350, 9)];
        // Each 8-byte warp holds X and Z as u16, then a listed byte of 1 and the name's row.
        for (int i = 0; i < warps.Length; i++)
            f.WriteU16(Warps + (ulong)i * 8, warps[i].X).WriteU16(Warps + (ulong)i * 8 + 2, warps[i].Z)
             .Write(Warps + (ulong)i * 8 + 4, [1, warps[i].Name]);
        // One message table of two rows.
        f.WriteU32(Text, 1).WriteU32(Text + 4, 0x10).WriteU32(Text + 0x10, 2).WriteU32(Text + 0x14, 1)
         .WriteU32(Text + 0x18, 0x40).WriteU32(Text + 0x1C, 0x50).WriteUtf8(Text + 0x50, "Chapel").WriteUtf8(Text + 0x60, "Gate");
        return new GuestMemory(f, 0);
    }

    /// <summary>
    /// The UI text chain 0x500 with offset 0 reaches Text. The cell offsets are relative to the
    /// table at Text+0x10, so 0x40 lands on "Chapel" at Text+0x50.
    /// </summary>
    private static WalkReader Reader() => new(Layout(), Battle(), new PointerChain(0x500, [0]));

    [Fact]
    public void ReadsThePlayerAndThePlaces()
    {
        var r = Reader();
        var mem = Memory(5);
        var s = r.Snapshot(mem, Main);
        Assert.NotNull(s);
        // The cell is row times width plus column: x 250 / 100 is column 2 and z 350 / 100 is row
        // 3, so 3*8+2 = 26.
        Assert.Equal((5, 8, 8, 250d, 350d, 3 * 8 + 2), (s.Map, s.Width, s.Height, s.X, s.Z, s.Cell));
        // (Fx, Fz) is the camera-to-player direction, +z; (Hx, Hz) comes from the facing floats 1
        // and 0.
        Assert.Equal((0d, 1d, 1d, 0d), (s.Fx, s.Fz, s.Hx, s.Hz), new Near());
        var pass = r.Passable(mem, Main, s)!;
        // Cell 7 is row 0, column 7, with terrain 0, which passTerrain for map 5 does not list.
        Assert.False(pass[7]);
        Assert.True(pass[6]);
        var places = r.Places(mem, Main, s);
        // The third warp names row 9, which the two-row table lacks, so it is left out.
        Assert.Equal(["Chapel", "Gate"], places.Select(p => p.Name));
        // Chapel at (150, 150) falls in column 1, row 1, which is cell 9.
        Assert.Equal([1 * 8 + 1, 6 * 8 + 6], places.Select(p => p.Cell));
        // A map the walk doesn't list is no walk.
        Assert.Null(Reader().Snapshot(Memory(6), Main));
    }

    [Fact]
    public void NavigatorListsNearestFirstAndItsBeaconTurnsWithTheView()
    {
        var r = Reader();
        var mem = Memory(5);
        var s = r.Snapshot(mem, Main)!;
        var pass = r.Passable(mem, Main, s)!;
        var v = new WalkView(s, pass, r.Places(mem, Main, s), 100);
        var said = new List<string>();
        var beacon = new Beacon();
        var nav = new WalkNavigator(said.Add, said.Add, () => 0, beacon: beacon);
        nav.CategoryFirst(v);
        nav.ItemNext(v);
        nav.Distance(v);
        // The step counts are the straight distance over cell size 100: (250, 350) to (150, 150)
        // is about 224, giving 2, and to (650, 650) it is 500, giving 5.
        Assert.Equal(["Places, 2. Chapel, 2 steps, behind right", "Gate, 5 steps, ahead left", "Beacon on."], said);
        // Facing +z, the Gate lies to the left; turned round, to the right.
        Assert.True(beacon.Last!.Value.Pan < 0);
        // The view is turned to face -z, so the Gate's side swaps.
        nav.Follow(v with { S = s with { Fx = 0, Fz = -1 } });
        Assert.True(beacon.Last!.Value.Pan > 0);
    }

    [Fact]
    public void OnlyTheItemsInYourSectionSound()
    {
        var r = Reader();
        var mem = Memory(5);
        var s = r.Snapshot(mem, Main)!;
        // The player at cell 26, in the west half; one item there, one in the east half.
        var v = new WalkView(s, r.Passable(mem, Main, s)!, [], 100)
        {
            Items = [new WalkPlace(1, "Here", 25), new WalkPlace(2, "There", 29)],
            Sections = new WalkSectionsView([.. Enumerable.Range(0, 64).Select(c => c % 8 / 4)], ["West", "East"]),
        };
        Assert.Equal([1], SpotTurns.ItemsOf(v).Select(p => p.Key));
    }

    [Fact]
    public void TheFineGridStandsTheWallsOfPresentPieces()
    {
        // Walkable takes world x and z.
        var g = Fine.Value;
        Assert.True(g.Walkable(100, 100));
        // x 400 lies inside the wall's 375 to 425.
        Assert.False(g.Walkable(400, 100));
        // Round the wall through the gap the absent piece would close.
        Assert.True(g.Walkable(600, 100));
    }

    [Fact]
    public void WallTonesSoundTheNearWallLouder()
    {
        // Facing +x at (300, 250): the wall 75 ahead, the floor's edge 300 behind.
        var v = new WallTones().Update(Fine.Value, 300, 250, 1, 0, 1, 1);
        Assert.True(v[0].Wall > v[1].Wall);
    }

    // The floor 800 square; a wall x 375 to 425, 300 high, z 0 to 500; an absent piece closing the gap.
    private static readonly Lazy<FineGrid> Fine = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("walk").FullName;
        try
        {
            // Template 0: a unit box, its bottom and top faces.
            float[] box = [0, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1, 0, 1, 0, 1, 1, 0, 1, 1, 1, 0, 1, 1];
            // Two triangles per face: vertices 0 to 3 are the bottom at y 0 and 4 to 7 the top at
            // y 1.
            int[] tri = [0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7];
            var model = new byte[12 + box.Length * 4 + tri.Length * 4];
            // The model holds vertex count 8 and triangle count 4, a third int left 0, then the
            // floats, then the indices.
            BinaryPrimitives.WriteInt32LittleEndian(model, 8);
            BinaryPrimitives.WriteInt32LittleEndian(model.AsSpan(4), 4);
            for (int i = 0; i < box.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(model.AsSpan(12 + 4 * i), box[i]);
            for (int i = 0; i < tri.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(model.AsSpan(12 + 4 * box.Length + 4 * i), tri[i]);
            var shapes = new byte[12 + model.Length];
            // The shapes entry holds one model, at offset 12 with its length.
            BinaryPrimitives.WriteInt32LittleEndian(shapes, 1);
            BinaryPrimitives.WriteInt32LittleEndian(shapes.AsSpan(4), 12);
            BinaryPrimitives.WriteInt32LittleEndian(shapes.AsSpan(8), model.Length);
            model.CopyTo(shapes, 12);
            // Flags, position, yaw, scale.
            float[][] pieces = [[1, 0, -1, 0, 0, 800, 1, 800], [1, 375, 0, 0, 0, 50, 300, 500], [0, 375, 0, 500, 0, 50, 300, 300]];
            var placements = new byte[4 + 36 * pieces.Length];
            BinaryPrimitives.WriteInt32LittleEndian(placements, pieces.Length);
            for (int i = 0; i < pieces.Length; i++)
            {
                // After the 4-byte count, each 36-byte record keeps its first 4 bytes zero, holds
                // the flag at +4 and the seven floats from +8.
                BinaryPrimitives.WriteInt32LittleEndian(placements.AsSpan(8 + 36 * i), (int)pieces[i][0]);
                for (int k = 1; k < 8; k++) BinaryPrimitives.WriteSingleLittleEndian(placements.AsSpan(4 + 36 * i + 4 + 4 * k), pieces[i][k]);
            }
            // Entries 0 and 1 are the placements and shapes that Json's fine entry for map 5
            // names.
            ArchiveTests.WriteTwo(dir, placements, shapes, shapes.Length);

            var r = Reader();
            var mem = Memory(5);
            var s = r.Snapshot(mem, Main)!;
            var grids = new FineGrids { Failed = e => throw e };
            var pass = Enumerable.Repeat(true, 64).ToArray();
            // The call with an archive starts the build and returns null while it runs. Failed
            // rethrows, so a build error fails the test.
            Assert.Null(FineMeshes.Grid(grids, new Archive(dir), null, Layout(), s, pass, () => [(100f, 0f, 100f)]));
            // Waits up to 600 × 50 ms, 30 seconds, for the build.
            for (int i = 0; i < 600 && grids.Busy; i++) Thread.Sleep(50);
            // The second call, with no archive, returns the finished grid.
            return FineMeshes.Grid(grids, null, null, Layout(), s, pass, () => [])!;
        }
        finally { Directory.Delete(dir, true); }
    });

    private sealed class Beacon : IBeacon
    {
        /// <summary>
        /// Set stores the settings and Stop clears them, so Last holds the pan that Follow last
        /// sent.
        /// </summary>
        internal BeaconSettings? Last;
        public void Set(BeaconSettings settings) => Last = settings;
        public void Quiet() { }
        public void Stop() => Last = null;
    }

    private sealed class Near : IEqualityComparer<(double, double, double, double)>
    {
        /// <summary>
        /// Equal when the four absolute differences sum to under 1e-6.
        /// </summary>
        public bool Equals((double, double, double, double) a, (double, double, double, double) b)
            => Math.Abs(a.Item1 - b.Item1) + Math.Abs(a.Item2 - b.Item2) + Math.Abs(a.Item3 - b.Item3) + Math.Abs(a.Item4 - b.Item4) < 1e-6;
        /// <summary>
        /// A constant hash sends every pair to Equals, so near values are never split by their
        /// hashes.
        /// </summary>
        public int GetHashCode((double, double, double, double) o) => 0;
    }
}
