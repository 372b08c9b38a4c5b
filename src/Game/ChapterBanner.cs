/*
 * Builds the spoken chapter banner from a quest or battle name, read by id from the widget, and a
 * chapter line filled in from the game's current chapter, house and scenario. Either part alone is
 * enough; when both exist, the name leads and the line follows.
 */
using System.Text.Json;

namespace FE3HAccess.Game;

/// <summary>The chapter banner: the quest or battle name, and the chapter line.</summary>
internal static class ChapterBanner
{
    internal static MenuView? Read(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        string? name = null;
        // The quest id wins when it is in range, and the battle id is tried only otherwise. Each
        // id must be non-negative and below its own layout limit.
        if (ctx.I32(w.Address + f["quest"]) is { } q && q >= 0 && q < f.Int("questBelow"))
            name = ctx.Msg(c.Texts["quest"].Plus(q));
        else if (ctx.I32(w.Address + f["battle"]) is { } b && b >= 0 && b < f.Int("battleBelow"))
            name = ctx.Msg(c.Items?.For(b));
        var line = Line(ctx, c);
        if (name is null && line is null) return null;
        // The key carries the widget address in hex. When there is no name, the line becomes the
        // main text and nothing follows it.
        return new MenuView($"banner:{w.Address:X}", name ?? line!, name is null ? null : line);
    }

    private static string? Line(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        // Game state is reached through a pointer at MainBase+game, and a null pointer means there
        // is no chapter line.
        if (!ctx.Mem.TryReadPointer(ctx.MainBase + f["game"], out var g) || g == 0) return null;
        if (ctx.I32(g + f["chapterAt"]) is not { } ch || ch < 0
            || ctx.U8(g + f["houseAt"]) is not { } house || ctx.U8(g + f["scenarioAt"]) is not { } scenario)
            return null;
        var (_, chapter, number, houseName) = SaveSlots.ChapterParts(ctx, house, ch, scenario);
        if (chapter is null || houseName is null) return null;
        // Chapter 0 uses the prologue template instead of the regular one.
        var line = ctx.RawMsg(c.Texts[ch == 0 ? "prologueLine" : "line"]);
        // In the raw template, \x1b%s1 takes the chapter text, \x1b%d1 the number in invariant
        // digits and \x1b%s2 the house name, before Clean tidies the result.
        return line is null ? null : GameText.Clean(
            line.Replace("\x1b%s1", chapter).Replace("\x1b%d1", number.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("\x1b%s2", houseName));
    }
}
