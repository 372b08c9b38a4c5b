/*
 * Validates the large-unit section of a battle layout from JSON and builds an immutable record
 * from it. It checks that each [field, bit] pair names an existing units field and that the sizes
 * and barrier settings are present and in range; any failure throws FormatException.
 */
using System.Text.Json;

namespace FE3HAccess.Game;

internal sealed record LargeRule(
    (string Field, int Bit) Large,
    (string Field, int Bit) One,
    int Size,
    (string Field, int Bit) Three,
    int ThreeSize,
    ulong Barriers,
    int BarrierBit)
{
    internal static LargeRule Parse(JsonElement f, BattleTable units)
    {
        if (!f.TryGetProperty("barriers", out JsonElement barriersEl))
            throw new FormatException("layout: battle.large needs 'barriers'");

        // barriers and barrierBit are read before any other key, so their errors are reported
        // first.
        ulong barriers = GameLayout.ParseHex(barriersEl);
        // Unlike the pair bits, barrierBit may be zero; only negative or non-integer values are
        // rejected.
        if (!f.TryGetProperty("barrierBit", out JsonElement barrierBitEl)
            || !barrierBitEl.TryGetInt32(out int barrierBit) || barrierBit < 0)
            throw new FormatException("layout: battle.large needs 'barrierBit'");

        // Above with floor 1 means size and threeSize must be at least 2, so a value of 1 throws.
        return new LargeRule(
            Pair("large"), Pair("one"), Above("size", 1),
            Pair("three"), Above("threeSize", 1),
            barriers, barrierBit);

        (string Field, int Bit) Pair(string name)
        {
            if (!f.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.Array
                || el.GetArrayLength() != 2 || el[0].ValueKind != JsonValueKind.String
                || !el[1].TryGetInt32(out int bit) || bit <= 0)
                throw new FormatException($"layout: battle.large.{name} needs [field, bit]");
            string field = el[0].GetString()!;
            if (!units.Fields.ContainsKey(field))
                throw new FormatException($"layout: battle.large.{name} names a missing units field '{field}'");
            return (field, bit);
        }

        int Above(string name, int floor)
        {
            if (!f.TryGetProperty(name, out JsonElement el) || !el.TryGetInt32(out int value) || value <= floor)
                throw new FormatException($"layout: battle.large needs '{name}' above {floor}");
            return value;
        }
    }
}
