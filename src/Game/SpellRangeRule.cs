using System.Globalization;
using System.Text.Json;

namespace FE3HAccess.Game;

/// <summary>How spell ranges are read: <see cref="Reach"/> maps a spell's
/// <c>range</c> code to a value, <see cref="MagDivisors"/> maps a code to a
/// divisor, and <see cref="Endless"/> lists range codes.</summary>
internal sealed record SpellRangeRule(
    IReadOnlyDictionary<int, int> MagDivisors,
    IReadOnlyDictionary<int, int> Reach,
    IReadOnlyList<int> Endless)
{
    /// <summary>Reads <c>battle.spellRanges</c>: <c>magDivisors</c> and
    /// <c>reach</c> as range code to positive value, <c>endless</c> as a list
    /// of codes.</summary>
    internal static SpellRangeRule Parse(JsonElement s)
    {
        Dictionary<int, int> Codes(string name)
        {
            // A missing or non-object section stops the whole parse; an empty object is accepted
            // and yields an empty map.
            if (!s.TryGetProperty(name, out var e)
                || e.ValueKind != JsonValueKind.Object)
                throw new FormatException(
                    $"layout: battle.spellRanges needs " +
                    $"'{name}' as codes and numbers");
            // Duplicate codes cannot reach here: JSON object keys like "1" and "01" parse to the
            // same int, and ToDictionary then throws ArgumentException rather than
            // FormatException. NumberStyles.None rejects signs, spaces and decimals, so "-1" or "
            // 2" fail as range codes.
            return e.EnumerateObject().ToDictionary(
                p => int.TryParse(p.Name, NumberStyles.None,
                                  CultureInfo.InvariantCulture, out var k)
                    ? k
                    : throw new FormatException(
                        $"layout: battle.spellRanges.{name}." +
                        $"{p.Name} must be a range code"),
                p => p.Value.TryGetInt32(out var v) && v > 0
                    ? v
                    : throw new FormatException(
                        $"layout: battle.spellRanges.{name}." +
                        $"{p.Name} must be a positive number"));
        }

        static IReadOnlyList<int> Endless(JsonElement p)
        {
            // Every element is checked before any is read, so GetInt32 below never throws; an
            // empty array is accepted.
            if (!p.TryGetProperty("endless", out var a)
                || a.ValueKind != JsonValueKind.Array
                || !a.EnumerateArray().All(x => x.TryGetInt32(out _)))
                throw new FormatException(
                    "layout: battle.spellRanges needs " +
                    "'endless' as a list of range codes");
            return a.EnumerateArray().Select(x => x.GetInt32()).ToArray();
        }

        // Each section is validated in this order, so the first bad one reported is magDivisors,
        // then reach, then endless.
        return new SpellRangeRule(
            Codes("magDivisors"),
            Codes("reach"),
            Endless(s));
    }
}
