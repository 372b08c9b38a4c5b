namespace FE3HAccess.Game;

/// A spoken direction of a vector relative to a facing, in eight steps.
/// Callers own the degenerate cases (no cursor, no speaker).
internal static class Relative
{
    internal static string Word(double fx, double fz, double vx, double vz)
    {
        var dot = fx * vx + fz * vz;
        var cross = -fz * vx + fx * vz;
        // The angle from the facing is rounded to the nearest eighth of a turn, so i runs from -4
        // to 4; +45° gives 1, spoken as "ahead right".
        var i = (int)Math.Round(Math.Atan2(cross, dot) / (Math.PI / 4));
        // The double modulo wraps negatives, so -1 speaks "ahead left", and both -4 and 4 speak
        // "behind".
        return Words[((i % 8) + 8) % 8];
    }

    private static readonly string[] Words =
    [
        "ahead",
        "ahead right", "right", "behind right", "behind", "behind left", "left", "ahead left",
    ];
}
