/*
 * Builds an immutable set of battle layout settings from one JSON object. Parse reads scalars
 * through the Fields argument, pointer chains and message references through caller-supplied
 * delegates, and integer tables through Rows and Pair. Sub, Rows and Pair check each property's
 * shape and throw FormatException with a path-qualified message, so bad layout data fails while
 * loading.
 */
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Tuple lists and pairs keep their values as written: From is not required to be at most To.
/// </summary>
internal sealed record BattleColumns(ulong Enabled, PointerChain Points, MsgRef PointsWord, MsgRef PointsLabel,
    IReadOnlyList<(int From, int To)> CostOne, (int From, int To) CostAuxiliary, int FreeChapter,
    PointerChain Chapter, PointerChain Route, ulong UntilChapter, ulong UntilDay,
    MsgRef UntilWord, MsgRef DateFormat, PointerChain Paralogues, ulong ParalogueCount,
    IReadOnlyList<(int A, int B, int Map)> ParalogueIds, ulong UnitA, ulong UnitB, int PersonMax,
    MsgRef UnitsWord, ulong Place, MsgRef Places, MsgRef Twice, (int From, int To) TwiceIds)
{
    /// <summary>
    /// The where argument prefixes every error message. For example, if where is "battle" and
    /// "twice" is missing, the error is "layout: battle needs 'twice'". Message delegates receive
    /// where plus ".name", so their own errors point at the sub-property. Arguments are evaluated
    /// in the order written, so the first faulty property is the one reported.
    /// </summary>
    internal static BattleColumns Parse(JsonElement b, string where,
        Func<JsonElement, string, PointerChain> chain, Func<JsonElement, string, MsgRef> msg, Fields f) => new(
        Enabled: f["enabled"],
        Points: chain(b, "points"),
        PointsWord: msg(Sub(b, "pointsWord", where), where + ".pointsWord"),
        PointsLabel: msg(Sub(b, "pointsLabel", where), where + ".pointsLabel"),
        CostOne: Rows(b, "costOne", 2, where).Select(r => (r[0], r[1])).ToArray(),
        CostAuxiliary: Pair(b, "costAuxiliary", where),
        FreeChapter: f.Int("freeChapter"),
        Chapter: chain(b, "chapter"),
        Route: chain(b, "route"),
        UntilChapter: f["untilChapter"],
        UntilDay: f["untilDay"],
        UntilWord: msg(Sub(b, "untilWord", where), where + ".untilWord"),
        DateFormat: msg(Sub(b, "dateFormat", where), where + ".dateFormat"),
        Paralogues: chain(b, "paralogues"),
        ParalogueCount: f["paralogueCount"],
        ParalogueIds: Rows(b, "paralogueIds", 3, where).Select(r => (r[0], r[1], r[2])).ToArray(),
        UnitA: f["unitA"],
        UnitB: f["unitB"],
        PersonMax: f.Int("personMax"),
        UnitsWord: msg(Sub(b, "unitsWord", where), where + ".unitsWord"),
        Place: f["place"],
        Places: msg(Sub(b, "places", where), where + ".places"),
        Twice: msg(Sub(b, "twice", where), where + ".twice"),
        TwiceIds: Pair(b, "twiceIds", where));

    /// <summary>
    /// Only checks that the property exists; its value kind is left to the caller.
    /// </summary>
    private static JsonElement Sub(JsonElement b, string name, string where) =>
        b.TryGetProperty(name, out var sub) ? sub : throw new FormatException(
            $"layout: {where} needs '{name}'");

    private static int[][] Rows(JsonElement b, string name, int width, string where)
    {
        var el = Sub(b, name, where);
        // Every row is validated before any conversion, so GetInt32 below cannot fail. An empty
        // list passes and yields no rows.
        if (el.ValueKind != JsonValueKind.Array
            || !el.EnumerateArray().All(r => r.ValueKind == JsonValueKind.Array
                && r.GetArrayLength() == width && r.EnumerateArray().All(x => x.TryGetInt32(out _))))
            throw new FormatException($"layout: {where}.{name} must be a list of [{width} integers]");
        // With width 2, [[1,2],[3,4]] becomes {{1,2},{3,4}}.
        return el.EnumerateArray().Select(r => r.EnumerateArray().Select(x => x.GetInt32()).ToArray()).ToArray();
    }

    private static (int From, int To) Pair(JsonElement b, string name, string where)
    {
        var el = Sub(b, name, where);
        // [4, 9] yields (4, 9). [9, 4] is accepted as (9, 4), because order is not checked.
        if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() != 2
            || !el.EnumerateArray().All(x => x.TryGetInt32(out _)))
            throw new FormatException($"layout: {where}.{name} must be [from, to]");
        return (el[0].GetInt32(), el[1].GetInt32());
    }
}
