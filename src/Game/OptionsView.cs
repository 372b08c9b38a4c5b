using System.Globalization;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The Options screen (menus.options): the row at the cursor with its value, the open tab in the
/// title, and the row's help line. The list's ids are indexes into the rule's rows.
/// </summary>
internal static class OptionsView
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Options is not { } r || ctx.ListState(w.Address) is not var (cur, ids)
            || cur < 0 || cur >= ids.Count || ids[cur] < 0 || ids[cur] >= r.Rows.Count) return null;
        var row = r.Rows[ids[cur]];
        if (ctx.Msg(row.Name) is not { } name) return null;
        // The value is the byte the row names in the options state; a row without one is a button.
        int? value = row.Byte is { } at && r.State.TryResolve(ctx.Mem, ctx.MainBase, out var state)
            && ctx.U8(state + at) is { } v ? v : null;
        string? valueWords = value is not { } val ? null
            : row.Words is { } words && val < row.WordCount ? ctx.Msg(words.Plus(val))
            : val < row.Helps.Count ? ctx.Msg(row.Helps[val].Value)
            : row.Max is { } max ? string.Create(C, $"{val} of {max}") : val.ToString(C);
        // A row whose help differs by value speaks the help of the value it holds.
        string? help = row.Helps.Count == 0 ? null : ctx.Msg(row.Helps[value is { } hv && hv < row.Helps.Count ? hv : 0].Help);
        string? unavailable = ctx.U8(w.Address + r.Enabled + (ulong)cur) == 0 ? ctx.Msg(r.Unavailable) : null;
        return new MenuView($"options:{w.Address:X}:{Tab(ctx, r)}", MenuView.Join(ctx.Msg(r.Title), TabWords(ctx, r)),
            string.Join(", ", new[] { name, valueWords, unavailable }.Where(p => p is not null)), help)
            { Place = (cur, ids.Count) };
    }

    /// The tab open in the tab bar (class TabBar, the i32 at Tab), below TabCount.
    private static int? Tab(MenuContext ctx, OptionsRule r) =>
        ctx.Widgets.FirstOrDefault(o => o.Class == r.TabBar) is { Address: not 0 } bar
        && ctx.I32(bar.Address + r.Tab) is { } t && t >= 0 && t < r.TabCount ? t : null;

    private static string? TabWords(MenuContext ctx, OptionsRule r) =>
        Tab(ctx, r) is { } t && ctx.Msg(r.TabNames.Plus(t)) is { } name
            ? string.Create(C, $"{name}, {t + 1} of {r.TabCount}") : null;
}
