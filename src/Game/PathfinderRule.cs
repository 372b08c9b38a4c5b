using System.Text.Json;

namespace FE3HAccess.Game;

/// <summary>What makes a square step-dependent: the chest, object and
///     on-square terrain numbers, and the area-byte bit the object lookups
///     use.</summary>
internal sealed record PathfinderRule(
    IReadOnlyList<int> Chests,
    IReadOnlyList<int> Objects,
    IReadOnlyList<int> OnSquare)
{
    /// <summary>The area-byte bit the object lookups use; zero when there is
    ///     none.</summary>
    internal int TargetBit { get; init; }

    /// <summary>Parses the layout's <c>battle.pathfinder</c> object; each
    ///     field is a list of terrain numbers (possibly empty).</summary>
    internal static PathfinderRule Parse(JsonElement p)
    {
        // Each list is checked in full before any element is read, so a bad entry anywhere rejects
        // the whole layout rather than yielding a partial list.
        int[] Ints(string name)
        {
            // A missing key is an error, not an empty list; only an explicit [] gives no numbers.
            // Negative or non-integer entries such as 2.5 also fail here.
            if (!p.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array ||
                !e.EnumerateArray().All(x => x.TryGetInt32(out var n) && n >= 0))
                throw new FormatException($"layout: battle.pathfinder needs '{name}' as a list of terrain numbers");
            return e.EnumerateArray().Select(x => x.GetInt32()).ToArray();
        }

        // An absent key means no bit (0), but a present one must be 1 to 255, so an explicit 0 or
        // 256 is rejected rather than read as none.
        var targetBit = !p.TryGetProperty("targetBit", out var bit) ? 0 :
            !bit.TryGetInt32(out var n) || n <= 0 || n >= 256
                ? throw new FormatException("layout: battle.pathfinder needs 'targetBit' as a bit of the area byte")
                : n;

        return new PathfinderRule(Ints("chests"), Ints("objects"), Ints("onSquare"))
        {
            TargetBit = targetBit,
        };
    }
}
