using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the game's movie player keeps the clip it plays. The game holds the
/// clip's path while it plays.
/// </summary>
internal sealed record MovieLayout(
    PointerChain Player,  // the player instance
    ulong Id,             // the table index currently playing
    int None,
    ulong Path,           // the file's path, read while it plays
    int PathBytes,        // the bytes read from that address
    ulong Playing,        // 8 bytes: nonzero while a clip is on (else a stale path)
    ulong Clock,          // the current playback time
    int ClockPerSecond)   // its units per second
{
    internal static MovieLayout Parse(JsonElement m)
    {
        // A missing or malformed player chain fails the whole layout at load, not at each read.
        if (!m.TryGetProperty("player", out JsonElement player) || player.ValueKind != JsonValueKind.Object ||
            !player.TryGetProperty("base", out JsonElement start) ||
            !player.TryGetProperty("offsets", out JsonElement offsets) || offsets.ValueKind != JsonValueKind.Array)
            throw new FormatException("layout: movies needs 'player' { base, offsets }");
        return new(
            new PointerChain(GameLayout.ParseHex(start), offsets.EnumerateArray().Select(e => GameLayout.ParseHex(e)).ToArray()),
            Hex("id"), Int("none"), Hex("path"), Int("pathBytes"), Hex("playing"), Hex("clock"), Int("clockPerSecond"));

        ulong Hex(string name) =>
            m.TryGetProperty(name, out JsonElement e)
                ? GameLayout.ParseHex(e)
                : throw new FormatException($"layout: movies needs '{name}'");

        // Zero is refused as well as negatives, since ClockPerSecond divides the clock and None
        // bounds the clip id.
        int Int(string name) =>
            m.TryGetProperty(name, out JsonElement e) && e.TryGetInt32(out int v) && v > 0
                ? v
                : throw new FormatException($"layout: movies needs '{name}' as a positive number");
    }
}

/// <summary>
/// The clip the game is playing: its file name without the extension, and
/// how far in it is, in seconds.
/// </summary>
internal sealed record MovieState(string Code, double Seconds);

internal static class MovieReader
{
    internal static MovieState? Read(GuestMemory mem, ulong main, MovieLayout l)
    {
        // An id at or past None means no clip is selected.
        if (!l.Player.TryResolve(mem, main, out ulong player) ||
            !mem.TryReadU32(player + l.Id, out uint id) || id >= l.None ||
            // Only trust the path while a clip is on: the path outlives the
            // clip a while.
            !mem.TryReadU64(player + l.Playing, out ulong playing) || playing == 0 ||
            !mem.TryReadU32(player + l.Clock, out uint clock))
            return null;

        // The clip's code is its file name, after the last '/' or ':' and
        // without the extension.
        if (mem.TryReadCString(player + l.Path, l.PathBytes, TextEncoding.Utf8) is not { } path ||
            !path.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
            return null;
        // Without a '/' or ':' the index is -1, so the whole path is kept; the extension check
        // above ensures the slice fits.
        string name = path[(path.LastIndexOfAny(['/', ':']) + 1)..][..^".webm".Length];
        // A path that is only ".webm" after its separator gives no name.
        return name.Length == 0
               ? null
               : new(name, (double)clock / l.ClockPerSecond);
    }
}
