/*
 * Turns camera readings into spoken lines. A zoom level is announced once it has held for three
 * polls in a row, and a compass bearing is announced once a held stick push has turned the view
 * and the bearing stops moving. Update is called every poll with the stick, bearing and zoom, and
 * its fields carry state from one poll to the next. The static Bearing and Zoom methods derive
 * those inputs from the eye and look-point floats.
 */
namespace FE3HAccess.Game;

/// <summary>The camera, turn held through a whole push, announced once the bearing settles.</summary>
internal sealed class BattleCamera
{
    /// <summary>
    /// A stick reading counts as a push when its absolute value is above Push. The bearing has
    /// settled when it moved less than SettleDeg since the last poll. A settled bearing must lie at
    /// least TurnDeg from the last rest to count as a new one.
    /// </summary>
    internal const double Push = 0.25, SettleDeg = 0.5, TurnDeg = 2.0;
    internal const long TailMs = 2000L;
    internal const int StablePolls = 3;
    /// <summary>
    /// Sixteen points, 22.5 degrees apart, indexed clockwise from north.
    /// </summary>
    private static readonly string[] Points = ["north", "north-northeast", "northeast", "east-northeast",
        "east", "east-southeast", "southeast", "south-southeast",
        "south", "south-southwest", "southwest", "west-southwest",
        "west", "west-northwest", "northwest", "north-northwest"];
    private static readonly string[] Quarters = ["north", "east", "south", "west"];
    private static readonly string[] Zooms = ["Close view", "Normal view", "Far view"];

    // Eye-to-look distances that separate the three zoom levels.
    internal const double CloseBelow = 4800, FarFrom = 10800;

    /// <summary>
    /// _zoom is the last stable zoom, and _seen with _seenPolls counts repeats of the raw zoom.
    /// _last is the previous bearing and _rest the last settled one. _turning stays set until
    /// _until.
    /// </summary>
    private int? _zoom;
    private int? _seen;
    private int _seenPolls;
    private double? _last;
    private double? _rest;
    private bool _turning;
    private long _until;

    /// <summary>
    /// _until is not cleared, because it is only read while _turning is set, and it is rewritten
    /// whenever _turning is set.
    /// </summary>
    internal void Reset()
    {
        _zoom = _seen = default;
        _seenPolls = 0;
        _last = _rest = default;
        _turning = false;
    }

    /// <returns>The message when this poll changed the announcement, otherwise nothing.</returns>
    internal string? Update(bool active, bool track, double? stick, double? bearing, int? zoom, long nowMs)
    {
        // A push or an announcement counts only while tracking.
        active &= track;
        // Every poll that pushes in either direction moves the deadline, so turning lasts until
        // two seconds after the last push.
        if (active && stick.HasValue && Math.Abs(stick.GetValueOrDefault()) > Push)
        {
            _turning = true;
            _until = nowMs + TailMs;
        }

        // && binds before ||, so leaving the active state clears turning at once.
        if (!active || _turning && nowMs > _until)
            _turning = false;

        if (!track)
            return null;

        string? zoomLine = null, turnLine = null;
        // An out-of-range zoom is skipped without resetting the repeat count.
        if (zoom is { } z && z >= 0 && z < Zooms.Length)
        {
            // For example, raw zooms 1, 2, 2, 2 make 2 stable on its third poll.
            _seenPolls = _seen == z ? _seenPolls + 1 : 1;
            _seen = z;
            if (_seenPolls >= StablePolls)
            {
                // The first stable zoom after Reset has no previous value, so it is only stored.
                if (active && _zoom is { } prev && prev != z)
                    zoomLine = Zooms[z];
                _zoom = z;
            }
        }

        if (bearing is { } b)
        {
            // The settle needs two polls in a row inside half a degree.
            bool settled = _last.HasValue && Apart(b, _last.Value) < SettleDeg;
            _last = b;
            // The first settle after Reset sets the rest silently. Drift without a push updates
            // the rest but is not announced.
            if (settled && (!_rest.HasValue || Apart(b, _rest.Value) >= TurnDeg))
            {
                if (_turning && _rest.HasValue)
                    turnLine = Line(b);
                _rest = b;
            }
        }

        return MenuView.Join(zoomLine, turnLine);
    }

    /// <summary>
    /// For example, bearing 100 gives 100/22.5 = 4.44, rounded to 4, which is east. It also gives
    /// quarter 1, so the line reads "Camera east. Up goes east".
    /// </summary>
    private static string Line(double bearing) =>
        "Camera " + Points[(int)Math.Round(bearing / 22.5, MidpointRounding.AwayFromZero) % 16]
        + ". Up goes " + Quarters[Quarter(bearing)];

    /// <summary>
    /// Gives the smallest angle between two bearings in 0 to 360. For 359 and 1: (358+540)%360 =
    /// 178, minus 180 is -2, and the absolute value is 2.
    /// </summary>
    private static double Apart(double a, double b) => Math.Abs((a - b + 540) % 360 - 180);

    /// <summary>
    /// Rounding away from zero sends 315 to 4, and % 4 turns that into 0, which is north.
    /// </summary>
    internal static int Quarter(double bearing) => (int)Math.Round(bearing / 90, MidpointRounding.AwayFromZero) % 4;

    /// <returns>The vector from the eye to the look point, when all six floats read finite.</returns>
    private static (double X, double Y, double Z)? View(BattleContext ctx)
    {
        double? F(string name)
        {
            if (BattleReader.ScalarOrNull(ctx.Mem, ctx.Main, ctx.Layout, name) is not { } raw)
                return null;
            // The raw scalar's low 32 bits are reinterpreted as a float, not converted.
            float f = BitConverter.Int32BitsToSingle((int)raw);
            return float.IsFinite(f) ? f : null;
        }

        if (F("cameraEyeX") is not { } ex || F("cameraEyeY") is not { } ey || F("cameraEyeZ") is not { } ez
            || F("cameraLookX") is not { } lx || F("cameraLookY") is not { } ly || F("cameraLookZ") is not { } lz)
            return null;
        return (lx - ex, ly - ey, lz - ez);
    }

    /// <summary>Screen angle, clockwise from north at zero degrees.</summary>
    internal static double? Bearing(BattleContext ctx)
    {
        // Below a horizontal length of 1 the view is nearly vertical and has no usable direction.
        if (View(ctx) is not { } v || Math.Sqrt(v.X * v.X + v.Z * v.Z) < 1)
            return null;
        // Negative Z is north. The vector (0, y, -1) gives 0 and (1, y, 0) gives 90. Adding 360
        // before % 360 maps -90 to 270.
        return (Math.Atan2(v.X, -v.Z) * 180 / Math.PI + 360) % 360;
    }

    /// <returns>0 close, 1 normal, 2 far, by the distance from the eye to the look point.</returns>
    internal static int? Zoom(BattleContext ctx)
    {
        if (View(ctx) is not { } v)
            return null;
        double d = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        if (d < 1)
            return null;
        // For example, a distance of 6000 lies between 4800 and 10800, so the level is 1, normal.
        return d < CloseBelow ? 0 : d < FarFrom ? 1 : 2;
    }

    /// <summary>
    /// Falls back to 0, north, when no bearing can be read.
    /// </summary>
    internal static int QuarterOf(BattleContext ctx) => Bearing(ctx) is { } b ? Quarter(b) : 0;
}
