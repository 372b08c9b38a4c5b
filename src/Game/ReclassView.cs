using System.Globalization;

namespace FE3HAccess.Game;

/// View construction for the reclass preparation screen.
///
/// Three panels: the unit list (person, level and class), the tier panel
/// (the selected person's classes in the tier under the cursor) and the class
/// list (the hovered class with the text of the selected page).
internal static class ReclassView
{
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Prep is not { } p ||
            p.Reclass is not { } f ||
            ctx.BattleCtx() is not { } bc)
            return null;

        // Each panel is told apart by its widget class, so a widget matching none of the three
        // gives no view.
        if (w.Class == f["unitList"]) return UnitList(ctx, bc, p, f, w);
        if (w.Class == f["tierPanel"]) return TierRows(ctx, bc, p, f, w);
        if (w.Class == f["classList"]) return Preview(ctx, bc, p, f, w);
        return null;
    }

    /// <summary>
    /// A widget counts as active only when every bit of `selectedBits` is set in its selected byte;
    /// some bits alone are not enough.
    /// </summary>
    private static bool Active(MenuContext ctx, Fields f, UiWidget w) =>
        ctx.U8(w.Address + f["selected"]) is { } s && (s & f.Int("selectedBits")) == f.Int("selectedBits");

    /// Screen title and help on line one; person, level and class on line two.
    private static MenuView? UnitList(MenuContext ctx, BattleContext bc, PrepRule p, Fields f, UiWidget w)
    {
        // A cursor outside the list means the list state was read mid-change, so no view is built.
        if (!Active(ctx, f, w) || ctx.ListState(w.Address) is not var (cursor, indices) ||
            cursor < 0 || cursor >= indices.Count)
            return null;

        var idx = indices[cursor];
        if (Roster.Record(bc, idx) is not { } rec || ctx.PersonName(idx) is not { } name)
            return null;

        // The certification screen title when there is one, else the reclass word.
        var title = p.Cert is { } cert ? Certification.ScreenTitle(ctx, cert) : null;
        title ??= ctx.Msg(p.Word("reclass"));
        var u = bc.Layout.Tables["units"].Fields;
        // Level and class are read separately, so a failed read drops only that part from the
        // line.
        var lvl = ctx.U8(rec + u["level"].Offset) is { } l ? (int?)l : null;
        var cls = ctx.U8(rec + u["class"].Offset) is { } k ? (int?)k : null;
        var bits = new[]
        {
            name,
            lvl is { } v ? $"level {v.ToString(C)}" : null,
            cls is { } cv ? bc.Msg(bc.Layout.Texts["class"].Plus(cv)) : null,
        };

        // Empty or missing parts are dropped so the line never carries a doubled comma.
        return new($"reclass:units:{w.Address:X}", MenuView.Join([title, ctx.HelpText()]),
            string.Join(", ", bits.Where(s => !string.IsNullOrEmpty(s))))
        {
            Place = (cursor, indices.Count),
        };
    }

    /// One tier's row: the tier label, then its classes joined. Null when the
    /// label is missing or the tier has no classes.
    internal static string? Row(MenuContext ctx, BattleContext bc, PrepRule p, Fields f, ulong rec, int tier)
    {
        // The unique tier also lists the starting tier's classes, so it reads two tiers where any
        // other tier reads one.
        var tiers = tier == f.Int("tierUnique")
            ? new[] { f.Int("tierStart"), tier }
            : new[] { tier };
        // A tier with no classes gives null here; callers fall back to the bare label.
        return TierLabel(ctx, p, f, tier) is not { } lead ||
               ClassTiers.Of(bc, rec, f["certified"], tiers) is not (var rows, _) || rows.Count == 0
            ? null
            : lead + ": " + string.Join(", ", rows);
    }

    private static string? TierLabel(MenuContext ctx, PrepRule p, Fields f, int tier) =>
        ctx.Msg(tier == f.Int("tierSpecial") ? p.Word("special") : p.Word("tiers").Plus(tier));

    /// The tier under the cursor: the selected person's classes in that tier,
    /// or the tier label alone when there are none.
    private static MenuView? TierRows(MenuContext ctx, BattleContext bc, PrepRule p, Fields f, UiWidget w)
    {
        if (!Active(ctx, f, w) || ctx.ListState(w.Address) is not var (cursor, tiers) ||
            cursor < 0 || cursor >= tiers.Count ||
            ctx.U16(w.Address + f["tierPerson"]) is not { } idx ||
            Roster.Record(bc, idx) is not { } rec)
            return null;

        // A tier with no classes still speaks its label, so the cursor never lands on silence.
        var row = Row(ctx, bc, p, f, rec, tiers[cursor]) ?? TierLabel(ctx, p, f, tiers[cursor]);
        if (row is null) return null;

        // With certification on, the row's class count joins the help text.
        var cert = p.Cert;
        if (cert is not null && Certification.On(ctx, cert))
        {
            // Row counts are consecutive 32-bit values, one per tier row, so row 2 reads at
            // `rowCounts` + 8. Counts outside 1 to 63 are dropped as an unusable read.
            var count = ctx.I32(w.Address + cert.F["rowCounts"] + (uint)cursor * 4) is { } n &&
                        n is > 0 and < 64
                ? string.Create(C, $"{n} class{(n == 1 ? "" : "es")}")
                : null;
            return new($"reclass:tiers:{w.Address:X}:{idx}", ctx.PersonName(idx), row,
                MenuView.Join([count, ctx.HelpText()]))
            { Place = (cursor, tiers.Count) };
        }

        return new($"reclass:tiers:{w.Address:X}:{idx}", ctx.PersonName(idx), row)
        { Place = (cursor, tiers.Count) };
    }

    /// The hovered class (or the current one on the keep row): its name, the
    /// text of the selected page, and the person's current class.
    private static MenuView? Preview(MenuContext ctx, BattleContext bc, PrepRule p, Fields f, UiWidget w)
    {
        if (bc.Layout.Roster is not { } roster) return null;
        // A cursor of -1 is the keep row above the list, so -1 is allowed here, unlike on the
        // other panels.
        if (ctx.ListState(w.Address) is not var (cursor, indices) ||
            cursor < -1 || cursor >= indices.Count) return null;
        var preview = ctx.Widgets.FirstOrDefault(o => o.Class == f["previewUnit"]);
        // A missing preview widget comes back as a default value with address 0, which stops the
        // view.
        if (preview.Address == 0 ||
            ctx.U16(preview.Address + f["previewRecord"] + roster.Person) is not { } idx ||
            Roster.Record(bc, idx) is not { } rec ||
            ctx.U8(rec + bc.Layout.Tables["units"].Fields["class"].Offset) is not { } cur)
            return null;

        // On the keep row the person's current class is previewed, and no current-class line is
        // added because it would repeat the name.
        var keep = cursor == -1;
        var cls = keep ? cur : indices[cursor];
        if (bc.Msg(bc.Layout.Texts["class"].Plus(cls)) is not { } row)
            return null;
        var current = !keep && ctx.Msg(p.Word("currentClass")) is { } cw &&
                      bc.Msg(bc.Layout.Texts["class"].Plus(cur)) is { } cname
            ? $"{cw}: {cname}"
            : null;
        var pagePanel = ctx.Widgets.FirstOrDefault(o => o.Class == f["pagePanel"]);
        if (pagePanel.Address == 0 || ctx.U8(pagePanel.Address + f["page"]) is not { } page)
            return null;
        var totals = Totals(bc, rec, cls, keep);
        // Page 0 shows the certification text when certification is on, otherwise basic
        // information; every other page shows stat changes.
        var pageText = page == 0
            ? p.Cert is { } cert && Certification.On(ctx, cert) && !keep
                ? MenuView.Join(
                    [
                        ctx.Msg(cert.Word("classDescription")),
                        ctx.Msg(p.Word("classDescriptions").Plus(cls)),
                        Certification.ExamWords(ctx, bc, cert, rec, cls),
                        totals,
                    ])
                : BasicInfo(ctx, bc, p, cls, totals)
            : StatChanges(ctx, bc, p, rec, cls, totals);

        // The keep row is titled by the current-class word, any other by its tier.
        var title = keep
            ? ctx.Msg(p.Word("currentClass")) : TierName(ctx, bc, p, f, cls);
        return new($"reclass:preview:{w.Address:X}:{idx}", title,
            ClassTiers.Marked(row, false, ClassTiers.Mastered(bc, rec, cls)),
            MenuView.Join([pageText, current]))
        {
            // The keep row takes place 1, so list cursor 0 is spoken as 2 of count + 1.
            Position = page,
            Place = (cursor + 1, indices.Count + 1),
        };
    }

    /// The tier name of a class, read off its class record. The starting tier
    /// is named as the unique tier; a failed read gives null.
    private static string? TierName(MenuContext ctx, BattleContext bc, PrepRule p, Fields f, int cls)
    {
        var t = bc.Layout.Tables["classes"];
        // The record address is the table base plus class times stride, worked in signed 64 bits
        // and then taken as unsigned.
        if (!t.Chain.TryResolve(bc.Mem, bc.Main, out var tb) ||
            BattleReader.Read(bc.Mem, (ulong)((long)tb + cls * (long)t.Stride) + t.Fields["tier"].Offset,
                FieldType.I8) is not { } tier)
            return null;
        // The starting tier is named as the unique tier, matching how `Row` folds the starting
        // tier into the unique one.
        return TierLabel(ctx, p, f, tier == f.Int("tierStart") ? f.Int("tierUnique") : (int)tier);
    }

    /// Basic information: the class's description and the skill bonuses its
    /// record grants.
    private static string BasicInfo(MenuContext ctx, BattleContext bc, PrepRule p, int cls, string? totals)
    {
        var f = p.Reclass!;
        var t = bc.Layout.Tables["classes"];
        string? bonus = null;
        // With no bonus field or a failed read, the bonus part is left out; with nothing granted,
        // it reads as none.
        if (t.Fields.TryGetValue("skillExpBonus", out var field) &&
            t.Chain.TryResolve(bc.Mem, bc.Main, out var tb) &&
            ctx.Bytes(tb + (ulong)cls * t.Stride + field.Offset, f.Int("skillCount")) is { } bonuses &&
            ctx.Msg(p.Word("skillBonus")) is { } bonusWord)
        {
            var gains = new List<string>();
            for (var i = 0; i < bonuses.Length; i++)
                if (bonuses[i] != 0 && ctx.Msg(p.Word("skillNames").Plus(i)) is { } name)
                    gains.Add(string.Create(C, $"{name} +{(sbyte)bonuses[i]}"));
            bonus = $"{bonusWord}: {(gains.Count > 0 ? string.Join(", ", gains) : ctx.Msg(p.Word("none")) ?? "None")}";
        }

        return MenuView.Join([ctx.Msg(p.Word("basicInfo")), ctx.Msg(p.Word("classDescriptions").Plus(cls)), bonus, totals]);
    }

    /// The stat page: the class's stats with their change from the current
    /// class, the totals, and the class's abilities.
    private static string? StatChanges(MenuContext ctx, BattleContext bc, PrepRule p, ulong rec, int cls, string? totals)
    {
        // The arrow runs from the current value to the previewed one, so 12 now and 15 previewed
        // reads "(up 3)". Equal or unknown values add nothing.
        static string Change(int? next, int? cur) =>
            next is { } a && cur is { } b && a != b ? a <= b ? $" (down {b - a})" : $" (up {a - b})" : "";
        if (UnitNumbers.OfRoster(bc, rec, cls) is not { } row) return null;
        var now = UnitNumbers.OfRoster(bc, rec);
        var rows = new List<string>();
        if (row.MaxHp is { } hp)
            rows.Add($"HP {hp.ToString(C)}" + Change(hp, now?.MaxHp));
        // Stat 7 is spoken first, right after HP, then the rest in order.
        foreach (var i in new[] { 7, 0, 1, 2, 3, 4, 5, 6, 8 })
            if (NumberWords.Stat(bc, row, i, false) is { } stat)
                rows.Add(stat + Change(row.Stats[i], now?.Stats[i]));
        string? abilities = null;
        if (ctx.Layout.Abilities is { } ab &&
            UnitAbilities.ClassAbilities(ctx, ab, cls) is { } ids &&
            ctx.Msg(p.Word("classAbilities")) is var word && word is not null)
        {
            // The `noAbility` id fills empty slots and is not spoken.
            var names = ids.Where(id => id != ab.Record.Int("noAbility"))
                .Select(id => ctx.Msg(ctx.Layout.Text("abilityNames").Plus(id))).OfType<string>().ToList();
            abilities = names.Count > 0 ? $"{word}: {string.Join(", ", names)}" : ctx.Msg(p.Word("none")) is { } none ? $"{word}: {none}" : null;
        }

        return MenuView.Join([ctx.Msg(p.Word("statChanges")), rows.Count > 0 ? string.Join(", ", rows) : null, totals, abilities]);
    }

    private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// The sum of the eight stats under the class, and, unless this is the
    /// current row, under the current class. Null when any stat of the class
    /// is unread.
    private static string? Totals(BattleContext bc, ulong rec, int cls, bool currentRow)
    {
        // Stat 7 is left out of the totals. A total is given only when all eight stats read, so a
        // sum never silently misses one.
        int[] summed = [0, 1, 2, 3, 4, 5, 6, 8];
        if (UnitNumbers.OfRoster(bc, rec, cls) is not { } next ||
            !summed.All(s => next.Stats[s] is not null)
            || NumberWords.Label(bc, "total") is not { } total)
            return null;
        var value = string.Create(C, $"{total} {summed.Sum(s => next.Stats[s]!.Value)}");

        // The current-class total is added only off the keep row and only when all eight current
        // stats read.
        return currentRow || UnitNumbers.OfRoster(bc, rec) is not { } now ||
               !summed.All(s => now.Stats[s] is not null)
            ? value
            : string.Create(C, $"{value}, current class {summed.Sum(s => now.Stats[s]!.Value)}");
    }
}
