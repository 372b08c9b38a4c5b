/*
 * Turns a terrain type into spoken text. Effects finds the type's record in the terrainData table
 * by index and stride, then joins its nonzero avoid, defence, resistance and heal values into one
 * phrase. Description looks the type up in the terrainDescription text group.
 */
namespace FE3HAccess.Game;

// Battlefield terrain info from the terrainData table.

internal static class TerrainInfo
{
    internal static string? Effects(BattleContext ctx, int terrain)
    {
        BattleTable t = ctx.Layout.Tables["terrainData"];
        if (terrain < 0 || terrain >= t.Count || !t.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong table))
            return null;
        // The record sits terrain times stride past the table's start; for example, type 3 with a
        // stride of 16 starts 48 bytes in.
        ulong rec = table + (ulong)terrain * t.Stride;

        // A field missing from the layout, or one that cannot be read, gives null, so that effect
        // is left out.
        int? F(string name) => !t.Fields.TryGetValue(name, out BattleField? x) ||
                               BattleReader.Read(ctx.Mem, rec + x.Offset, x.Type) is not { } v
            ? null
            : (int)v;

        var r = System.Globalization.CultureInfo.InvariantCulture;
        var parts = new List<string>();
        foreach ((string f, string word) in new[] { ("avoid", "avoid"), ("defense", "defence"), ("resistance", "resistance") })
        {
            if (F(f) is { } v && v != 0)
                parts.Add(string.Create(r, $"{word} {(v < 0 ? "minus" : "plus")} {Math.Abs(v)}"));
        }

        // A negative value is a loss: -10 reads "loses 10 percent HP".
        if (F("heal") is { } h && h != 0)
            parts.Add(h > 0 ? string.Create(r, $"heals {h} percent") : string.Create(r, $"loses {-h} percent HP"));

        // Null when every effect is zero or unreadable.
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    // Null for a negative type or when there is no description text.
    internal static string? Description(BattleContext ctx, int terrain) =>
        terrain >= 0 && ctx.Layout.Texts.TryGetValue("terrainDescription", out MsgRef r)
            ? ctx.Msg(r.Plus(terrain))
            : null;
}
