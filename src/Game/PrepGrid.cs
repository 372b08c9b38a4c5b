/*
 * Builds the spoken view and info buffers for a battle preparation grid cell. View reads the grid
 * mode from the widget, and only the unit and adjutant modes add title words and a detail panel. A
 * cell whose person has no roster record only gets the title prefix. Panel and PanelWords each
 * look for the person among on-map player units and, if found, read that unit's slot record
 * instead of the roster record. Buffers reuses PanelWords and keys its panel by widget address and
 * person.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game;

// The words for the battle preparation grid: the unit page adds the deployment counts, the
// adjutant page the chooser, and a cell with a roster record adds that unit's row words and panel.
internal static class PrepGrid
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static MenuView View(MenuContext ctx, UiWidget w, MenuView v, int person)
    {
        // Without a battle context there is nothing to read, so the view passes through unchanged.
        var bc = ctx.BattleCtx();
        if (bc == null) return v;
        var p = ctx.Layout.Prep;
        // With no prep rule the mode is null, so units and roles are both false and the grid adds
        // nothing to the title or detail.
        int? mode = p != null ? ctx.I32(w.Address + p.Grid["mode"]) : null;
        bool units = p != null && mode == p.Grid.Int("unitsMode");
        bool roles = p != null && mode == p.Grid.Int("adjutantMode");
        // A person with no roster record keeps the menu's own item and detail; only the title
        // gains the counts or chooser prefix.
        if (Roster.Record(bc, person) is not { } roster)
            return units ? v with { Title = MenuView.Join(new[] { Counts(ctx, bc, p), v.Title }) }
                : roles ? v with { Title = MenuView.Join(new[] { Chooser(ctx, w, p), v.Title }) }
                : v;
        // Row words come after the menu item, and empty parts are dropped so no stray commas
        // appear.
        string item = string.Join(", ", new[] { v.Item }
            .Concat(Roster.RowWords(bc, roster, roles)).Where(x => !string.IsNullOrEmpty(x)));
        string title = units ? MenuView.Join(new[] { Counts(ctx, bc, p), v.Title })
            : roles ? MenuView.Join(new[] { Chooser(ctx, w, p), v.Title }) : v.Title;
        // The detail is the unit's panel, or its learned magic on the unit page's magic page.
        string facing = units || roles
            ? Panel(ctx, bc, roster, person, units && ctx.U8(w.Address + p.Grid["page"]) == p.Grid.Int("magicPage"))
            : null;
        // Outside the unit and adjutant modes, or when the panel is null, the menu's own detail
        // stays.
        return v with { Title = title, Item = item, Detail = facing ?? v.Detail };
    }

    // The unit's panel: the profile then its items, read from the deployed unit when it is on
    // the map and from the roster record otherwise.
    private static string Panel(MenuContext ctx, BattleContext bc, ulong roster, int person, bool magic)
    {
        var units = bc.Layout.Tables["units"];
        BattleUnit? deployed = null;
        foreach (var u in BattleReader.Units(ctx.Mem, ctx.MainBase, bc.Layout))
            if (u.OnMap && u.Team == BattleReader.TeamPlayer && u.Person == person) { deployed = u; break; }
        ulong record = roster;
        // If the units table cannot be resolved, deployed is cleared so the record and the
        // person's numbers both come from the roster.
        if (deployed is { } d && units.Chain.TryResolve(ctx.Mem, ctx.MainBase, out var unitsBase))
            record = unitsBase + (ulong)d.Slot * units.Stride;
        else deployed = null;
        if (magic) return RosterWords.LearnedMagic(ctx, bc, record);
        var (_, profile) = PanelWords(ctx, bc, roster, person);
        return MenuView.Join(new[]
        {
            profile.FirstOrDefault(), string.Join(", ", profile.Skip(1)), RosterWords.Items(ctx, bc, record, equipped: true),
        });
    }

    // The record read and the profile words: affiliation, class, level, exp, HP and move.
    private static (ulong record, List<string> profile) PanelWords(
        MenuContext ctx, BattleContext bc, ulong roster, int person)
    {
        var units = bc.Layout.Tables["units"];
        BattleUnit? deployed = null;
        foreach (var u in BattleReader.Units(ctx.Mem, ctx.MainBase, bc.Layout))
            if (u.OnMap && u.Team == BattleReader.TeamPlayer && u.Person == person) { deployed = u; break; }
        ulong record = roster;
        if (deployed is { } d && units.Chain.TryResolve(ctx.Mem, ctx.MainBase, out var unitsBase))
            record = unitsBase + (ulong)d.Slot * units.Stride;
        else deployed = null;
        var f = units.Fields;
        // Numbers come from the deployed slot when on the map, else from the roster record.
        var n = deployed is { } dep
            ? UnitNumbers.Of(bc, dep.Slot)
            : UnitNumbers.OfRoster(bc, roster, null);
        int? cls = ctx.U8(record + f["class"].Offset);
        int? lvl = ctx.U8(record + f["level"].Offset);
        string exp = RosterWords.Exp(ctx, bc, record, lvl) is { } e && ctx.Msg(ctx.Layout.Text("exp")) is { } ew
            ? ew + " " + e : null;
        // A deployed unit gives current of max HP, with max raised to at least current: HP 30 with
        // max 28 reads "HP 30 of 30". An undeployed unit is read as full: max 40 reads "HP 40 of
        // 40".
        string hp = deployed is { } dp ? "HP " + dp.Hp + " of " + Math.Max(bc.MaxHp(dp), dp.Hp)
            : n?.MaxHp is { } m ? $"HP {m} of {m}" : null;
        string move = n is { } np && bc.Layout.Numbers is { } nr
            ? NumberWords.Stat(bc, np, nr.Int("moveStat"), false) : null;
        var profile = new[]
        {
            UnitInfo.Affiliation(bc, person),
            cls is { } classId ? bc.Msg(bc.Layout.Texts["class"].Plus(classId)) : null,
            lvl is { } lv ? $"level {lv}" : null,
            exp, hp, move,
        }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
        // Returns the record actually read so Buffers lists items from the same deployed or roster
        // record.
        return (record, profile);
    }

    // The unit's profile and items as two info buffers. Null when the person has no roster
    // record or no name.
    internal static Panel Buffers(MenuContext ctx, UiWidget w, int person, bool rowWords)
    {
        var bc = ctx.BattleCtx();
        if (bc == null || Roster.Record(bc, person) is not { } roster ||
            ctx.PersonName(person) is not { } name) return null;
        var (record, profile) = PanelWords(ctx, bc, roster, person);
        // Row words join the name only when asked, and only when a prep rule exists to tell
        // adjutant mode from unit mode.
        if (rowWords)
        {
            var p = ctx.Layout.Prep;
            if (p != null)
            {
                int? mode = ctx.I32(w.Address + p.Grid["mode"]);
                bool roles = mode == p.Grid.Int("adjutantMode");
                name = string.Join(", ", new[] { name }.Concat(Roster.RowWords(bc, roster, roles)).Where(x => !string.IsNullOrEmpty(x)));
            }
        }
        // The key uses the widget address in hex plus the person, so each cell gets its own panel,
        // such as "prep:1A2B:5".
        return InfoBuffers.PanelOf($"prep:{w.Address:X}:{person}", new[]
        {
            InfoBuffers.Of(name, profile.ToArray()),
            InfoBuffers.Of(ctx.Msg(ctx.Layout.Text("itemsLabel")),
                RosterWords.ItemList(ctx, bc, record, equipped: true).ToArray()),
        });
    }

    private static string Counts(MenuContext ctx, BattleContext bc, PrepRule p)
    {
        // Null when the roster cannot give the placed and spare counts.
        if (Roster.Counts(bc) is not var (placed, spare)) return null;
        int capacity = BattleReader.PlayerSlots(bc.Mem, bc.Main, bc.Layout);
        string deploying = ctx.Msg(p.Word("deploying"));
        // A capacity of zero or less drops the "of" part: 8 placed with capacity 12 gives "8 of
        // 12", with capacity 0 just "8".
        string stat = deploying == null ? null
            : capacity > 0 ? $"{deploying} {placed} of {capacity}" : $"{deploying} {placed}";
        // Without a slot limit from Professor.Adjutants, only the spare count is spoken.
        string adjutants = ctx.Msg(p.Word("adjutantsSet")) is { } ww
            ? Professor.Adjutants(ctx, p) is { } slots ? $"{ww} {spare} of {slots}" : $"{ww} {spare}"
            : null;
        return MenuView.Join(new[] { stat, adjutants });
    }

    // The page's own word and the name of the person an adjutant is chosen for.
    private static string Chooser(MenuContext ctx, UiWidget w, PrepRule p)
    {
        // The chooser field holds a 16-bit person index for the unit an adjutant is being picked
        // for.
        if (ctx.U16(w.Address + p.Grid["chooser"]) is not { } facing) return null;
        string name = ctx.PersonName(facing);
        // Both the name and the page word are needed; either missing yields no chooser text.
        if (name == null || ctx.Msg(p.Word("selectAdjutant")) is not { } word) return null;
        return word + " for " + name;
    }
}
