using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// Mission select: each row a battle (an id below missionMax is a scenario, named from the
/// class's items; one from it up is a quest, id − missionMax) with its type, level, deploy slots,
/// reward and, for a quest, who asked and what it is. Read through the class's battles rule.
/// </summary>
internal static class BattleList
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private sealed record Battle(string Name, string? Type, int? Level, int? Slots, string? Reward,
        string? Requester, string? Description, string? Cost, string? Units, string? Twice);

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (c.Battles is not { } r || ctx.ListState(w.Address) is not var (cur, ids) || cur < 0 || cur >= ids.Count
            || Read(ctx, c, r, ids[cur]) is not { } b) return null;
        string item = string.Join(", ", new[]
        {
            b.Name, b.Type, b.Level is { } lv ? string.Create(C, $"level {lv}") : null, b.Cost, b.Twice,
        }.Where(p => p is not null));
        return new MenuView($"battles:{w.Address:X}", MenuView.Join(ctx.Msg(c.Title), Points(ctx, w, r),
                c.Help == HelpRole.Title ? ctx.HelpText() : null),
            item, MenuView.Join(b.Requester, b.Description, b.Units,
                b.Slots is { } n ? string.Create(C, $"{n} units") : null, b.Reward)) { Place = (cur, ids.Count) };
    }

    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (c.Battles is not { } r || ctx.ListState(w.Address) is not var (cur, ids) || cur < 0 || cur >= ids.Count
            || Read(ctx, c, r, ids[cur]) is not { } b) return null;
        return InfoBuffers.PanelOf($"battles:{w.Address:X}:{ids[cur]}",
            InfoBuffers.Of(b.Name, b.Type, b.Level is { } lv ? string.Create(C, $"Level {lv}") : null,
                b.Slots is { } n ? string.Create(C, $"{n} units") : null, b.Cost, b.Twice, b.Units),
            InfoBuffers.Of(b.Description is null ? null! : "Description", b.Requester, b.Description),
            b.Reward is null ? null : InfoBuffers.Labeled(b.Reward) ?? InfoBuffers.Of("Reward", b.Reward));
    }

    /// The points in hand, while the window shows them (the byte at the enabled offset).
    private static string? Points(MenuContext ctx, UiWidget w, BattleRule r) =>
        r.Columns is { } col && ctx.U8(w.Address + col.Enabled) is not (null or 0)
        && col.Points.TryResolve(ctx.Mem, ctx.MainBase, out var at) && ctx.I32(at) is { } points
        && ctx.Msg(col.PointsLabel) is { } label && ctx.Msg(col.PointsWord) is { } word
            ? string.Create(C, $"{label} {points} {word}") : null;

    private static Battle? Read(MenuContext ctx, WidgetClass c, BattleRule r, int id)
    {
        // The difficulty picks one of the three additions, held to 0..2.
        int d = r.Difficulty.TryResolve(ctx.Mem, ctx.MainBase, out var da) && ctx.U8(da) is { } dv ? Math.Min((int)dv, 2) : 0;
        if (id >= r.MissionMax) return Quest(ctx, r, id - r.MissionMax, d);
        if (ctx.Msg(c.Items?.For(ctx, id)) is not { } name
            || !r.Scenarios.TryResolve(ctx.Mem, ctx.MainBase, out var scenarios)) return null;
        ulong rec = scenarios + (ulong)id * r.ScenarioStride;
        int? kind = ctx.U8(rec + r.KindField);
        string type = kind == r.Paralogue ? "paralogue" : kind == r.Auxiliary ? "auxiliary"
            : kind == r.Dlc && r.Types.ContainsKey("dlc") ? "dlc" : "mission";
        bool dlc = kind == r.Dlc;
        int? level = ctx.U8(rec + r.LevelField) is { } lv ? lv + r.DifficultyAdd[d] : null;
        // A slot count of noSlotAdd takes no difficulty addition; a downloadable battle adds its own.
        int? slots = r.Slots.TryResolve(ctx.Mem, ctx.MainBase, out var sa) && ctx.U8(sa + (ulong)id) is { } n
            ? n + (n == r.NoSlotAdd ? 0 : r.SlotAdd[d]) + (dlc ? r.DlcAdd : 0) : null;
        int? key = dlc ? r.DlcReward : r.Rewards.TryResolve(ctx.Mem, ctx.MainBase, out var ra) && ctx.U8(ra + (ulong)id) is { } k ? k : null;
        string? reward = key is { } rk && r.RewardNames.TryGetValue(rk, out var rn) && ctx.Msg(rn) is { } rname
            && ctx.Msg(r.RewardLabel) is { } label ? $"{label}: {rname}" : null;
        var col = r.Columns;
        return new Battle(name, ctx.Msg(r.Types[type]), level, slots, reward, null, ctx.Msg(c.Details?.For(id)),
            Cost(ctx, r, id, kind == r.Auxiliary), col is null ? null : Units(ctx, col, id),
            col is not null && id >= col.TwiceIds.From && id <= col.TwiceIds.To ? ctx.Msg(col.Twice) : null);
    }

    /// A quest row: its name, level and requester from the quest table, its description.
    private static Battle? Quest(MenuContext ctx, BattleRule r, int q, int d)
    {
        if (q < 0 || (ulong)q >= r.QuestRows || q == r.NoQuest || ctx.Msg(r.QuestNames.Plus(q)) is not { } name
            || !r.Quests.TryResolve(ctx.Mem, ctx.MainBase, out var quests)) return null;
        ulong rec = quests + (ulong)q * r.QuestStride;
        int? level = ctx.U8(rec + r.QuestLevel) is { } lv ? lv + r.QuestBonus[d] : null;
        string? who = ctx.U16(rec + r.QuestRequester) is { } p && ctx.PersonName(p) is { } pn
            && ctx.Msg(r.Requester) is { } label ? $"{label}: {pn}" : null;
        string? description = r.QuestText.TryResolve(ctx.Mem, ctx.MainBase, out var text)
            ? GameText.Clean(GameText.Msg(ctx.Mem, text, r.QuestTextTable, q, r.QuestDescriptionColumn)) : null;
        return new Battle(name, ctx.Msg(r.Types["quest"]), level, null, null, who, description, null, null, null);
    }

    /// <summary>
    /// What the battle costs in activity points: nothing before freeChapter; one point for the ids
    /// in costOne, and for an auxiliary battle in costAuxiliary.
    /// </summary>
    private static string? Cost(MenuContext ctx, BattleRule r, int id, bool auxiliary)
    {
        if (r.Columns is not { } col || !col.Chapter.TryResolve(ctx.Mem, ctx.MainBase, out var ch)
            || ctx.U8(ch) is not { } chapter || chapter < col.FreeChapter) return null;
        bool one = col.CostOne.Any(x => id >= x.From && id <= x.To)
            || auxiliary && id >= col.CostAuxiliary.From && id <= col.CostAuxiliary.To;
        return one && ctx.Msg(col.PointsWord) is { } word ? $"1 {word}" : null;
    }

    /// The two people a paralogue calls for: the paralogueIds row whose map is this id names them.
    private static string? Units(MenuContext ctx, BattleColumns col, int id)
    {
        if (col.ParalogueIds.Where(p => p.Map == id).Select(p => ((int, int)?)(p.A, p.B)).FirstOrDefault()
            is not var (a, b)) return null;
        var names = new[] { a, b }.Where(p => p >= 0 && p < col.PersonMax)
            .Select(p => ctx.PersonName(p)).Where(n => n is not null).Select(n => n!).ToList();
        return names.Count > 0 && ctx.Msg(col.UnitsWord) is { } word ? $"{word}: {MenuView.And(names)}" : null;
    }
}
