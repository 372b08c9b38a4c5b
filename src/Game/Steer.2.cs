namespace FE3HAccess.Game;

internal static class Steer
{
	// The eight 45° sectors in ring order.
	private static readonly StickKeys[] Sets =
	[
		StickKeys.Up,
		StickKeys.Up   | StickKeys.Right,
		StickKeys.Right,
		StickKeys.Right| StickKeys.Down,
		StickKeys.Down,
		StickKeys.Down | StickKeys.Left,
		StickKeys.Left,
		StickKeys.Up   | StickKeys.Left,
	];

	// Which buttons deflect the stick toward (vx, vz), seen from the forward
	// direction (fx, fz). Within a sector the phase picks between the sector
	// and the next one, in proportion to how far the angle has moved into it.
	internal static StickKeys Keys(double fx, double fz, double vx, double vz, double phase)
	{
		const double sector = 45d;

		// Signed angle of (vx, vz) from (fx, fz), normalized to [0, 360).
		var dot = fx * vx + fz * vz;
		// Perpendicular dot product, so a vector turned clockwise from forward (e.g. forward
		// (0,1), target (1,0)) gives a positive angle and lands in the Right sector.
		var cross = -fz * vx + fx * vz;
		var angle = Math.Atan2(cross, dot) * (180.0 / Math.PI);
		var wrapped = angle % 360.0;
		if (wrapped < 0.0) wrapped += 360.0;
		var x = wrapped / sector;
		var index = ((int)x) % 8;
		// Fraction of the way into the sector, in [0, 1); e.g. 100° gives x 2.22, index 2, owned
		// 0.22, so a phase of 0.78 or more picks Down-Right instead of Right.
		var owned = x - Math.Floor(x);
		return phase >= 1.0 - owned ? Sets[(index + 1) % 8] : Sets[index];
	}
}
