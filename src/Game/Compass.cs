namespace FE3HAccess.Game;

using System;

/// Speaks the compass direction of the view while the stick turns it. A turn
/// stays live for TailMs after the last push, and a direction is spoken only
/// once the bearing has left the sector that was last named.
sealed class Compass
{
    /// Stick deflection that counts as turning.
    internal const double Push = 0.25;
    /// How long after the last push the turn still counts.
    internal const double TailMs = 400;
    /// <summary>
    /// Not read in this class; the sector margin below is written out as 27.5.
    /// </summary>
    internal const double MarginDeg = 5;

    bool _turning;
    int _sector;
    long _until;

    internal static string? Word(double fx, double fz) => Words[Sector(Bearing(fx, fz))];

    /// Degrees from North, clockwise.
    static double Bearing(double fx, double fz) => (Math.Atan2(fx, -fz) * 180 / Math.PI + 360) % 360;
    /// Eight sectors of 45 degrees, sector 0 being North.
    static int Sector(double bearing) => (int)Math.Round(bearing / 45) % 8;
    /// <summary>
    /// The next push reseeds the sector from the current bearing, so the direction already faced is
    /// not spoken.
    /// </summary>
    internal void Reset() => _turning = false;

    /// text to speak now, null to stay quiet.
    internal string? Update(double? stick, double fx, double fz, long nowMs)
    {
        var bearing = Bearing(fx, fz);
        // Starting a turn records the current sector without naming it. Each push moves the end of
        // the turn TailMs further on.
        if (stick is { } s && Math.Abs(s) > Push) { if (!_turning) _sector = Sector(bearing); _turning = true; _until = nowMs + (long)TailMs; }
        else if (_turning && nowMs > _until) _turning = false;
        if (!_turning) return null;
        // Wait until the bearing clears the named sector with some margin.
        if (Math.Abs((bearing - _sector * 45 + 540) % 360 - 180) <= 27.5) return null;
        // A sector spans 22.5 degrees on each side of its centre. The extra 5 degrees stops jitter
        // on a boundary from repeating words. With North named, a bearing of 25 stays quiet and 28
        // speaks Northeast.
        _sector = Sector(bearing);
        return Words[_sector];
    }

    /// <summary>
    /// Indexed by Sector, clockwise from North.
    /// </summary>
    static readonly string[] Words = { "North", "Northeast", "East", "Southeast", "South", "Southwest", "West", "Northwest" };
}
