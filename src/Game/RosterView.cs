using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

// The team screen's deploy list: a cursor over <count> person ids,
// read as a menu under the title whose line is the cursor person's
// name, with their gender, personal words, class and affiliation.
internal static class RosterView
{
    // The whole row, so the menu and the panel reads agree: the
    // cursor slot's line -- the person's name -- and the words on
    // them.
    private static (int Position, int Count, string Primary, System.Collections.Generic.List<string> Details)? Row(
        MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // The cursor must lie inside a count no greater than the layout's maxCount, so the id read
        // stays within the list of 4-byte ids.
        if (ctx.I32(w.Address + f["cursor"]) is not { } index
            || ctx.I32(w.Address + f["count"]) is not { } count
            || count <= 0 || count > f.Int("maxCount") || index < 0 || index >= count
            || ctx.I32(w.Address + f["ids"] + (ulong)index * 4) is not { } person
            || ctx.PersonName(person) is not { } name) return null;
        var details = new System.Collections.Generic.List<string>();
        // Without a battle context the row keeps its name with no details.
        if (ctx.BattleCtx() is { } bc)
        {
            // A person without a roster record, or a layout without a class field, just has no
            // class word.
            var job = Roster.Record(bc, person) is { } record
                && bc.Layout.Tables["units"].Fields.TryGetValue("class", out var jobField)
                && BattleReader.Read(ctx.Mem, record + jobField.Offset, jobField.Type) is { } n
                    ? bc.Msg(bc.Layout.Texts["class"].Plus((int)n)) : null;
            // The personal words come as one comma-joined text and are split so each becomes its
            // own detail; empty or missing parts are dropped.
            details.AddRange(new[] { StatusView.UnitInfoGender(bc, person) }.Concat((PersonalInfo.Words(ctx, bc, person) ?? "").Split(", ", System.StringSplitOptions.RemoveEmptyEntries))
                .Append(job).Append(UnitInfo.Affiliation(bc, person))
                .Where(p => !string.IsNullOrEmpty(p)));
        }
        return (index, count, name, details);
    }

    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w, c) is not var (position, count, name, details)) return null;
        var help = c.Help == HelpRole.Title ? ctx.HelpText() : null;
        // A title-help screen whose help text is not ready yet gives no view rather than one
        // without its help.
        if (c.Help == HelpRole.Title && help == null) return null;
        var lines = MenuView.Join(ctx.Msg(c.Title), help);
        // The id holds the widget address, so two lists at different addresses never share one
        // view.
        return new MenuView($"roster:{w.Address:X}", lines, name, details.Count == 0 ? null : string.Join(", ", details))
        {
            Position = position,
            Place = (position, count),
        };
    }

    // The same row as an info panel.
    internal static Panel Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (Row(ctx, w, c) is not var (position, _, name, details)) return null;
        // The panel id adds the cursor slot, so each person gets their own panel.
        return InfoBuffers.PanelOf($"roster:{w.Address:X}:{position}", InfoBuffers.Of(name, details.ToArray()));
    }
}
