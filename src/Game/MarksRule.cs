using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>The list of enemies whose inventories the game marks.</summary>
/// <param name="List">the list's pointer chain</param>
/// <param name="First">offset from the counter to the first entry</param>
/// <param name="Count">offset of the counter</param>
/// <param name="NodeUnit">offset from an entry's node to its unit record</param>
/// <param name="NodeNext">offset from a node to the next node in its chain</param>
/// <param name="Max">most entries the list holds</param>
/// <param name="DangerBit">tile flag marking an enemy's attack area</param>
/// <param name="MarkedBit">tile flag for a marked tile</param>
/// <param name="WeaponFrom">weapon id the marks start at</param>
/// <param name="WeaponBelow">exclusive end of the weapon ids</param>
/// <param name="AttackEffects">effect codes of the attack slots</param>
/// <param name="RangeCodesFrom">first id of the range modifiers</param>
internal sealed record MarksRule(
    PointerChain List,
    ulong First,
    ulong Count,
    ulong NodeUnit,
    ulong NodeNext,
    int Max,
    int DangerBit,
    int MarkedBit,
    int WeaponFrom,
    int WeaponBelow,
    IReadOnlyList<int> AttackEffects,
    int RangeCodesFrom)
{
    /// <summary>Parses the layout's <c>battle.marks</c> object; the list's
    ///     pointer chain is passed in.</summary>
    internal static MarksRule Parse(JsonElement m, PointerChain list)
    {
        // A missing key fails here; the value's format is left to ParseHex.
        ulong Hex(string name) => m.TryGetProperty(name, out var e)
            ? GameLayout.ParseHex(e)
            : throw new FormatException($"layout: battle.marks needs '{name}'");
        // Zero is accepted here, so a max of 0 or a weaponBelow no greater than weaponFrom passes
        // parsing unchanged.
        int Int(string name) => m.TryGetProperty(name, out var e) && e.TryGetInt32(out var n) && n >= 0
            ? n
            : throw new FormatException($"layout: battle.marks needs '{name}' as a whole number");

        // Unlike the other numbers, attack effects may be negative; only a non-integer entry
        // fails.
        if (!m.TryGetProperty("attackEffects", out var effects) || effects.ValueKind != JsonValueKind.Array ||
            !effects.EnumerateArray().All(x => x.TryGetInt32(out _)))
            throw new FormatException("layout: battle.marks needs 'attackEffects' as a list of whole numbers");

        // Arguments are evaluated in order, so the first missing field in this list is the one the
        // error names.
        return new MarksRule(
            list,
            Hex("first"),
            Hex("count"),
            Hex("nodeUnit"),
            Hex("nodeNext"),
            Int("max"),
            Int("dangerBit"),
            Int("markedBit"),
            Int("weaponFrom"),
            Int("weaponBelow"),
            effects.EnumerateArray().Select(x => x.GetInt32()).ToArray(),
            Int("rangeCodesFrom"));
    }
}
