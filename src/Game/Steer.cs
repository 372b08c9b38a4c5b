namespace FE3HAccess.Game;

/// <summary>
/// Interpolates stick movement across the game's eight octants, so a camera strafe stays on a heading
/// between keys instead of stepping at eight bearings.
/// </summary>
/// <remarks>
/// <para>Octant k is atan2(key k − key k+1) = (45k + 22.5)°, which no single key set produces; one set
/// per octant quantises any bearing into eight. Mixing two adjacent sets at the right rate lands on any
/// heading between them.</para>
/// </remarks>
static class Steer {
    // Octant k composes atan2(key k − key k+1) = (45k + 22.5)° from constant key sets; one set per
    // octant quantises any heading into eight. Frame order: keys are sent at the head of that frame.
    static readonly StickKeys[] Sets =
        [StickKeys.Up, StickKeys.Up | StickKeys.Right, StickKeys.Right, StickKeys.Right | StickKeys.Down,
         StickKeys.Down, StickKeys.Down | StickKeys.Left, StickKeys.Left, StickKeys.Up | StickKeys.Left];

    /// <param name="fx">The displacement vector's x this cycle.</param>
    /// <param name="fz">The displacement vector's z this cycle.</param>
    /// <param name="vx">The stick direction's x.</param>
    /// <param name="vz">The stick direction's z.</param>
    /// <param name="phase">0..1 through this cycle; keys apply from the head of a frame, so the
    /// set for an octant boundary inside the frame is deferred to the next.</param>
    internal static StickKeys Keys(double fx, double fz, double vx, double vz, double phase) {
        double dot = fx * vx + fz * vz;
        // Signed angle from the stick direction to the displacement, in degrees from −180 to 180.
        double bearing = Math.Atan2(-fz * vx + fx * vz, dot) * 180 / Math.PI;
        bearing = ((bearing % 360) + 360) % 360;
        // Rounding can leave exactly 360 after the wrap, so % 8 folds octant 8 back to 0.
        int k = (int)(bearing / 45) % 8;
        double b = bearing / 45 - Math.Floor(bearing / 45);
        // The next octant's set holds for the last b of the cycle: at 60°, k is 1, b is 1/3, and
        // Sets[2] applies from phase 2/3.
        return phase >= 1 - b ? Sets[(k + 1) % 8] : Sets[k];
    }
}
