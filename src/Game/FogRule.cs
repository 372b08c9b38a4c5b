/*
 * Validates the fog section of a battle layout from JSON and builds an immutable record from it.
 * Parse checks that flag and grid name entries in the dictionaries passed in, that teams holds
 * whole numbers, and that each [field, bit] pair names an existing units field; the first failure
 * throws FormatException.
 */
using System.Text.Json;

namespace FE3HAccess.Game;

internal sealed record FogRule(
    string Flag,
    string Grid,
    int Bit,
    IReadOnlyList<int> Teams,
    (string Field, int Bit) Shown,
    (string Field, int Bit) Large,
    (string Field, int Bit) LargeShown,
    (string Field, int Bit) LargeOne)
{
    internal static FogRule Parse(
        JsonElement f,
        IReadOnlyDictionary<string, BattleScalar> scalars,
        IReadOnlyDictionary<string, BattleGrid> grids,
        BattleTable units)
    {
        string flag = Name("flag"), grid = Name("grid");
        if (!scalars.ContainsKey(flag))
            throw new FormatException($"layout: battle.fog.flag names a missing scalar '{flag}'");
        if (!grids.ContainsKey(grid))
            throw new FormatException($"layout: battle.fog.grid names a missing grid '{grid}'");

        // An empty teams array passes, because All is true when there are no elements, so the team
        // list can be empty.
        if (!f.TryGetProperty("teams", out JsonElement teams)
            || teams.ValueKind != JsonValueKind.Array
            || !teams.EnumerateArray().All(x => x.TryGetInt32(out _)))
            throw new FormatException("layout: battle.fog needs 'teams' as a list of whole numbers");

        // GetInt32 cannot throw here, because the check above already required every element to
        // fit an Int32.
        int[] teamList = teams.EnumerateArray().Select(x => x.GetInt32()).ToArray();

        // Arguments are evaluated left to right, so when several keys are bad, bit is reported
        // before shown, large, largeShown and largeOne.
        return new FogRule(
            flag, grid, Above("bit", 0),
            teamList,
            Pair("shown"), Pair("large"), Pair("largeShown"), Pair("largeOne"));

        string Name(string n)
        {
            if (!f.TryGetProperty(n, out JsonElement el) || el.ValueKind != JsonValueKind.String)
                throw new FormatException($"layout: battle.fog needs '{n}' as a name");
            return el.GetString()!;
        }

        int Above(string n, int floor)
        {
            // A value must be greater than floor, so with floor 0 the smallest accepted bit is 1.
            if (!f.TryGetProperty(n, out JsonElement el) || !el.TryGetInt32(out int value) || value <= floor)
                throw new FormatException($"layout: battle.fog needs '{n}' as a positive whole number");
            return value;
        }

        (string Field, int Bit) Pair(string n)
        {
            // A pair bit must also be at least 1.
            if (!f.TryGetProperty(n, out JsonElement el) || el.ValueKind != JsonValueKind.Array
                || el.GetArrayLength() != 2 || el[0].ValueKind != JsonValueKind.String
                || !el[1].TryGetInt32(out int bit) || bit <= 0)
                throw new FormatException($"layout: battle.fog.{n} needs [field, bit]");
            string field = el[0].GetString()!;
            if (!units.Fields.ContainsKey(field))
                throw new FormatException($"layout: battle.fog.{n} names a missing units field '{field}'");
            return (field, bit);
        }
    }
}
