using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// The sauna: the choice at the list's cursor with how the professor and the guest are faring,
/// and the result once they leave. Both windows serve the hot springs too; they read only while
/// the i32 at mode is saunaMode.
/// </summary>
internal static class Sauna
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// The state word of one bather: relaxed or dizzy, by the value at its state field.
    private static string? State(MenuContext ctx, UiWidget w, Fields f, string field) =>
        ctx.I32(w.Address + f[field]) is { } s ? s == f.Int("relaxed") ? "relaxed" : f.Has("dizzy") && s == f.Int("dizzy") ? "dizzy" : null
        : null;

    private static bool Up(MenuContext ctx, UiWidget w, Fields f) =>
        ctx.I32(w.Address + f["mode"]) is { } m && m == f.Int("saunaMode");

    /// <summary>
    /// The option at the cursor of the list window (class at list), then each bather: the
    /// professor (person at byleth) and the guest (person at guest), with their state and warmth
    /// (i32s at bylethWarmth, guestWarmth), and the bond gained so far (i32 at bond).
    /// </summary>
    internal static MenuView? Read(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (!Up(ctx, w, f) || ctx.Widgets.FirstOrDefault(o => o.Class == f["list"]) is not { Address: not 0 } list
            || ctx.ListState(list.Address) is not var (cur, ids) || cur < 0 || cur >= ids.Count) return null;
        string option = ctx.Msg(c.Items?.For(ctx, ids[cur])) ?? c.Items?.Literal(ids[cur]) ?? $"Item {ids[cur]}";
        string? Bather(string person, string state, string warmth) =>
            ctx.I32(w.Address + f[person]) is { } p && ctx.PersonName(p) is { } name
                ? string.Join(", ", new[] { name, State(ctx, w, f, state),
                    ctx.I32(w.Address + f[warmth]) is { } heat ? string.Create(C, $"warmth {heat}") : null }.Where(x => x is not null))
                : null;
        string? bond = ctx.I32(w.Address + f["bond"]) is { } b && b > 0 ? string.Create(C, $"bond +{b}") : null;
        return new MenuView($"sauna:{w.Address:X}", ctx.Msg(c.Title) ?? "", option,
            MenuView.Join(Bather("byleth", "bylethState", "bylethWarmth"), Bather("guest", "guestState", "guestWarmth"), bond))
            { Place = (cur, ids.Count) };
    }

    /// <summary>
    /// The result: support rose with the guest when either bather left relaxed; "both" when both
    /// did, else "one", or "oneVery" when the very bit of the flags byte is set. A result with the
    /// skip bit set says nothing.
    /// </summary>
    internal static MenuView? Result(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (!Up(ctx, w, f) || ctx.U8(w.Address + f["flags"]) is not { } flags || (flags & f.Int("skipBit")) != 0
            || ctx.I32(w.Address + f["guest"]) is not { } guest || ctx.PersonName(guest) is not { } name) return null;
        int relaxed = new[] { "bylethState", "guestState" }.Count(s => State(ctx, w, f, s) == "relaxed");
        if (relaxed == 0) return new MenuView($"saunaResult:{w.Address:X}:0", ctx.Msg(c.Title) ?? "", name);
        string which = relaxed == 2 ? "both" : (flags & f.Int("veryBit")) != 0 ? "oneVery" : "one";
        return new MenuView($"saunaResult:{w.Address:X}:{which}", ctx.Msg(c.Title) ?? "",
            MenuView.Join(ctx.Msg(c.Texts["support"]) is { } s ? $"{s}: {name}" : name, ctx.Msg(c.Texts[which])));
    }

    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c) =>
        InfoBuffers.FromRow(Read(ctx, w, c));
}
