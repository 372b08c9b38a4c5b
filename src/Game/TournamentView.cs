using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>What TournamentWatch knows of the running cup: the round fought, the offering's title,
/// whether the cup was won, the shown fight's reward gold and item, the prize won so far, and
/// whether the item reward is kept hidden.</summary>
internal sealed record TournamentState(int? Round, int? Title, bool Won, int? RewardGold, int? RewardItem,
    int? PrizeWon, bool ItemHidden);

/// <summary>
/// The tournament lobby: the offering at the cursor as its panel window (class at panel) shows
/// it: the title (i32 at titleAt, named from names), the level asked, the magic or weapon used,
/// the reward, and who is entered (the card window's unit).
/// </summary>
internal static class TournamentView
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private sealed record Offer(int Title, string Name, string? Rules, string? Reward, string? Entrant, string? Description);

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.ListState(w.Address) is not var (cur, ids) || cur < 0 || cur >= ids.Count
            || Read(ctx, c) is not { } o) return null;
        return new MenuView($"tournament:{w.Address:X}",
            MenuView.Join(AbyssScreens.BannerTitle(ctx, c.Fields["banner"], c.Fields["bannerUi"], c.Fields["bannerDlc"])
                ?? ctx.Msg(c.Title), c.Help == HelpRole.Title ? ctx.HelpText() : null),
            string.Join(", ", new[] { o.Name, o.Entrant }.Where(p => p is not null)),
            MenuView.Join(o.Rules, o.Reward)) { Place = (cur, ids.Count) };
    }

    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Read(ctx, c) is not { } o) return null;
        return InfoBuffers.PanelOf($"tournament:{w.Address:X}:{o.Title}",
            InfoBuffers.Of(o.Name, o.Entrant, o.Rules, o.Reward),
            InfoBuffers.Of(ctx.Msg(c.Texts["info"]) ?? "Info", o.Description));
    }

    private static Offer? Read(MenuContext ctx, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.Widgets.FirstOrDefault(o => o.Class == f["panel"]) is not { Address: not 0 } panel
            || ctx.I32(panel.Address + f["titleAt"]) is not { } title || title < 0
            || ctx.Msg(c.Texts["names"].Plus(title)) is not { } name) return null;
        ulong p = panel.Address;
        int? level = ctx.I32(p + f["levelAt"]) is { } lv && lv > 0 ? lv : null;
        string? levelWords = level is { } need && ctx.Msg(c.Texts["level"]) is { } lw
            ? string.Create(C, $"{lw} {need} {ctx.Msg(c.Texts["orHigher"])}").TrimEnd() : null;
        // A brawl uses no weapon; otherwise the spell (i32 at magicAt, noSpell for none) or else the
        // weapon (i32 at usedAt, counted from weaponFrom).
        bool brawl = ctx.U8(p + f["brawlType"]) is { } bt && (bt & f.Int("brawlBit")) != 0;
        string? used = brawl ? null
            : ctx.I32(p + f["magicAt"]) is { } spell && spell != f.Int("noSpell") && spell >= 0
                && ctx.Layout.Fields is { } fr && ctx.Msg(fr.SpellNames.Plus(fr.SpellFrom + spell)) is { } sn
                ? ctx.Msg(c.Texts["magicUsed"]) is { } mw ? $"{mw}: {sn}" : sn
            : ctx.I32(p + f["usedAt"]) is { } weapon && weapon >= 0 && ItemBox.Name(ctx, f.Int("weaponFrom") + weapon) is { } wn
                ? ctx.Msg(c.Texts["weaponUsed"]) is { } ww ? $"{ww}: {wn}" : wn
            : null;
        // The item reward is left out while the offering hides it.
        string? gold = ctx.I32(p + f["goldAt"]) is { } g && g > 0 && ctx.Msg(c.Texts["gold"]) is { } gw
            ? string.Create(C, $"{g:N0} {gw}") : null;
        string? item = ctx.U8(p + f["itemHiddenAt"]) is 0 && ctx.I32(p + f["itemAt"]) is { } it && it > 0
            ? ItemBox.Name(ctx, it) : null;
        string? reward = gold is null && item is null ? null
            : $"{ctx.Msg(c.Texts["reward"]) ?? "Reward"}: {string.Join(", ", new[] { gold, item }.Where(x => x is not null))}";
        // The entrant: the card window's unit pointer leads recordBack bytes into its roster record.
        string? entrant = null;
        if (ctx.BattleCtx() is { } bc
            && ctx.Widgets.FirstOrDefault(o => o.Class == f["card"]) is { Address: not 0 } card
            && FacultyTraining.UnitRecord(ctx, bc, card.Address + f["cardUnit"], f["recordBack"]) is { } rec
            && Roster.Person(bc, rec) is { } person && ctx.PersonName(person) is { } who)
        {
            bool low = level is { } need2 && bc.Layout.Tables["units"].Fields.TryGetValue("level", out var lf)
                && ctx.U8(rec + lf.Offset) is { } has && has < need2;
            entrant = low ? $"{who}, {ctx.Msg(c.Texts["unavailable"])}".TrimEnd(',', ' ') : who;
        }
        return new Offer(title, name, string.Join(", ", new[] { levelWords, used }.Where(x => x is not null)) is { Length: > 0 } rules
            ? rules : null, reward, entrant, ctx.Msg(c.Texts["descriptions"].Plus(title)));
    }
}
