/*
 * Turns a terrain number into spoken text. Effects reads one record of the terrain table and lists
 * its non-zero bonuses. Siege looks up a siege square's might and uses, then adds the terrain's
 * description, which Description fetches from the message table.
 */
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>
/// The terrain a square stands on, read from the game's terrain table.
/// </summary>
internal static class TerrainInfo
{
    internal static string Effects(BattleContext ctx, int terrain)
    {
        var t = ctx.Layout.Tables["terrainData"];
        // The index is checked against the table's count before the chain is resolved, so an
        // out-of-range terrain returns null without reading memory.
        if (terrain < 0 || terrain >= t.Count) return null;
        if (!t.Chain.TryResolve(ctx.Mem, ctx.Main, out var data)) return null;
        var rec = data + (ulong)terrain * t.Stride;

        // A field missing from the layout gives null, so that effect is simply left out.
        int? F(string name) => t.Fields.TryGetValue(name, out var f)
            ? (int?)BattleReader.Read(ctx.Mem, rec + f.Offset, f.Type)
            : null;

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var parts = new List<string>();

        // The sign chooses the word: a bonus of -20 reads "avoid minus 20" and 10 reads "defence
        // plus 10", while zero is skipped.
        foreach (var (name, word) in new[] { ("avoid", "avoid"), ("defense", "defence"), ("resistance", "resistance") })
            if (F(name) is { } bonus and not 0)
                parts.Add(string.Create(inv, $"{word} {(bonus < 0 ? "minus" : "plus")} {System.Math.Abs(bonus)}"));

        // A negative heal is damage: -10 reads "loses 10 percent HP".
        if (F("heal") is { } heal and not 0)
            parts.Add(heal > 0 ? string.Create(inv, $"heals {heal} percent") : string.Create(inv, $"loses {-heal} percent HP"));

        // Null when every effect is zero or absent.
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// A siege square's might and remaining uses, followed by the terrain's description.
    /// </summary>
    internal static string Siege(BattleContext ctx, BattleSquare square)
    {
        if (square.SiegeUses is not { } uses || ctx.Layout.Numbers is not { } n
            || !ctx.Layout.Tables.TryGetValue("siege", out var siege)
            || !siege.Chain.TryResolve(ctx.Mem, ctx.Main, out var data)) return null;

        // The siege table's row is the terrain's position in siegeTerrains, not the terrain number
        // itself.
        var at = n.List("siegeTerrains").ToList().IndexOf(square.Terrain);
        if (at < 0 || BattleReader.Read(ctx.Mem, (ulong)((long)data + at * (long)siege.Stride) + siege.Fields["mt"].Offset,
            siege.Fields["mt"].Type) is not { } mt) return null;

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var might = NumberWords.Label(ctx, "mt") is { } name ? string.Create(inv, $"{name} {mt}") : null;
        // Either part can be null, and the Where drops it before the comma join.
        var durability = ctx.Layout.Texts.TryGetValue("durability", out var word) && ctx.Msg(word) is { } dur
            ? string.Create(inv, $"{dur} {uses} of {n.Int("siegeUsesMax")}") : null;
        return MenuView.Join(new[] { string.Join(", ", new[] { might, durability }.Where(s => s != null)), Description(ctx, square.Terrain) });
    }

    internal static string Description(BattleContext ctx, int terrain)
    {
        if (terrain < 0 || !ctx.Layout.Texts.TryGetValue("terrainDescription", out var at)) return null;
        // The description message is the base reference advanced by the terrain number.
        return ctx.Msg(at.Plus(terrain));
    }
}
