using System;

namespace FE3HAccess.Game;

/// Which way the character is facing.
internal sealed class Compass
{
    // How far the stick must lean, how long a turn outlasts the stick, and the slack past a sector's edge.
    internal const double Push = 25.0 / 100.0, TailMs = 400, MarginDeg = 5;

    /// <summary>
    /// Indexed by sector: 0 is north, then clockwise in 45° steps, so the order must match
    /// Bearing's clockwise growth.
    /// </summary>
    static readonly string[] Words =
        ["North", "Northeast", "East", "Southeast", "South", "Southwest", "West", "Northwest"];

    bool _turning;
    int _sector;
    long _until;

    internal static string Word(double fx, double fz) => Words[Sector(Bearing(fx, fz))];

    /// The minimap's own bearing: its north is −Z, growing clockwise toward +X.
    static double Bearing(double fx, double fz) => (Math.Atan2(fx, -fz) * 180 / Math.PI + 360) % 360;

    // Eight 45° sectors.
    static int Sector(double bearing) => (int)Math.Round(bearing / 45) % 8;

    /// Start of a search, a confrontation, or coming back.
    internal void Reset() => _turning = false;

    /// <c>null</c>: nothing to say — not turning, or still within the sector last named.
    internal string? Update(double? stick, double fx, double fz, long nowMs)
    {
        double bearing = Bearing(fx, fz);

        if (stick is { } x && Math.Abs(x) > Push)
        {
            // A fresh turn takes the current sector silently, so the facing held before the stick
            // moved is never spoken.
            if (!_turning) _sector = Sector(bearing);
            _turning = true;
            // Each push past the threshold extends the tail, so brief dips toward centre between
            // pushes don't end the turn.
            _until = nowMs + (long)TailMs;
        }
        else if (_turning && nowMs > _until)
        {
            _turning = false;
        }

        if (!_turning) return null;

        // Signed difference folded into −180..180; for example a bearing of 350 against sector 0
        // gives −10, not 350.
        double off = ((bearing - (_sector * 45) + 540) % 360) - 180;
        // Holding to 27.5° instead of 22.5° keeps a heading that wobbles on a boundary from
        // flipping between two words.
        if (Math.Abs(off) <= 45 / 2.0 + MarginDeg) return null;   // still within the sector last named

        _sector = Sector(bearing);
        return Words[_sector];
    }
}
