using System.Linq;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Whether a unit is standing in fog of war. There is one global flag and a per-cell visibility
/// bit, both in the main block. The layout's fog rule names the grid that holds the bit. A layout
/// without a fog rule reads nothing.
/// </summary>
internal static class Fog
{
	internal static FogMap Read(GuestMemory mem, ulong main, BattleLayout l)
	{
		FogRule f = l.Fog;
		// A flag that cannot be read counts as zero, meaning no fog.
		if (f is null || (BattleReader.Scalar(mem, main, l, f.Flag) ?? 0) == 0)
			return null;
		BattleGrid g = l.Grids[f.Grid];
		// All 32 cells of a row must fit in one row stride, or reads would spill into the next
		// row.
		if (FogMap.Side * g.Stride > g.RowStride || !g.Chain.TryResolve(mem, main, out ulong b))
			return new FogMap(null);
		byte[] visible = new byte[(int)g.RowStride * FogMap.Side];
		if (!mem.TryRead(b, visible))
			return new FogMap(null);
		bool[] cells = new bool[FogMap.Side * FogMap.Side];
		for (int y = 0; y < FogMap.Side; y++)
			for (int x = 0; x < FogMap.Side; x++)
				cells[y * FogMap.Side + x] = (visible[y * (int)g.RowStride + x * (int)g.Stride + (int)g.Field.Offset] & f.Bit) != 0;
		return new FogMap(cells);
	}

	/// <summary>
	/// Whether the fog hides this unit record. A big unit is hidden only once none of its four
	/// cells shows, which is what stops one from disappearing while half of it can still be seen.
	/// </summary>
	internal static bool Hides(FogMap map, FogRule f, BattleTable t, System.ReadOnlySpan<byte> rec)
	{
		int V(string n, System.ReadOnlySpan<byte> r) => (int)BattleReader.Field(r, t.Fields[n]);
		if (!f.Teams.Contains(V("team", rec)) || (V(f.Shown.Field, rec) & f.Shown.Bit) != 0)
			return false;
		int x = V("x", rec), y = V("y", rec);
		if ((V(f.Large.Field, rec) & f.Large.Bit) == 0)
			return map.OutOfSight(x, y);
		if ((V(f.LargeShown.Field, rec) & f.LargeShown.Bit) != 0)
			return false;
		if ((V(f.LargeOne.Field, rec) & f.LargeOne.Bit) != 0)
			return map.OutOfSight(x, y);
		return map.OutOfSight(x, y) && map.OutOfSight(x + 1, y) && map.OutOfSight(x, y + 1) && map.OutOfSight(x + 1, y + 1);
	}
}
