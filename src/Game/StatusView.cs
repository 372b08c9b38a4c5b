using System.Numerics;
using System.Text.Json;

namespace FE3HAccess.Game;

/// The unit status window, with a tab strip for Status, Skills, the two Classes tabs and Notes.
/// The view speaks the unit's name, the open tab and its text, and, in field mode, the words of
/// the highlighted field; the panel groups the same text into blocks.
internal static class StatusView
{
    private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// The detail panels a status window can show.
    private static readonly string[] PanelNames =
    [
        "unitPanel", "statsPanel", "equipPanel", "itemsPanel", "artsPanel", "abilitiesPanel",
        "battalionPanel", "magicPanel", "classMagicPanel", "skillsPanel", "classPanel", "notesPanel",
    ];

    /// Placeholder when the certification record does not read, or names no class.
    private const string UnknownClass = "???";

    /// The stat keys, in the order of the numbers' stat block.
    private static readonly string[] StatKeys = ["str", "mag", "dex", "spd", "lck", "def", "res", "mv", "cha"];

    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        // Every read in this chain must succeed, else the window is not spoken at all.
        if (ctx.BattleCtx() is not { } bc || Record(ctx, f) is not { } record
            || Widget(ctx, f["tabBar"]) is not { } bar || ctx.I32(bar.Address + f["tab"]) is not { } tab
            || bc.Layout.Tables["units"].Fields is not { } uf
            || ctx.U16(record + uf["person"].Offset) is not { } person
            || ctx.PersonName(person) is not { } name)
        {
            return null;
        }
        var n = UnitNumbers.OfRoster(bc, record);
        var section = ctx.Msg(c.Items?.For(tab));
        // Each tab has its own text; an unknown tab, or the Notes tab without a preparation rule,
        // gives no detail and only the name and section are spoken.
        string? detail = tab == f.Int("statusTab") ? StatusTab(ctx, c, bc, record, person, n)
            : tab == f.Int("skillsTab") ? SkillsTab(ctx, c, bc, record, person)
            : (tab == f.Int("classesTab") || tab == f.Int("classes2Tab")) ? ClassesTab(ctx, c, bc, record, tab == f.Int("classesTab"))
            : (tab == f.Int("notesTab") && ctx.Layout.Prep is { } notesRule) ? NotesText.Body(ctx, notesRule, person)
            : null;
        string text = MenuView.Join(name, section, detail);

        string? field = null, detailWords = null;
        int? position = null;
        // Field mode is on only when the mode byte is 1; only then are the highlighted field's
        // words and its place read.
        if (ctx.U8(w.Address + f["xMode"]) is 1
            && ctx.Layout.Fields is { } fr)
        {
            (field, detailWords) = Field(ctx, c, bc, fr, record, n);
            if (FieldBox.Selected(ctx, fr, PanelNames.Where(f.Has).Select(p => f[p])) is { } sel)
            {
                position = FieldBox.Place(sel.Item1, sel.Item2, sel.Item3);
            }
        }
        // One block per tab, so a tab change is heard as the view rebuilding.
        return new MenuView($"status:{w.Address:X}:{record:X}:{tab}", text, field, detailWords) { Position = position };
    }

    /// The same window as a segmented panel: the personal-info and stats blocks, then the open
    /// tab's own blocks.
    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        if (ctx.BattleCtx() is not { } bc || Record(ctx, f) is not { } record
            || Widget(ctx, f["tabBar"]) is not { } bar || ctx.I32(bar.Address + f["tab"]) is not { } tab
            || bc.Layout.Tables["units"].Fields is not { } uf
            || ctx.U16(record + uf["person"].Offset) is not { } person)
        {
            return null;
        }
        var parts = StatusParts(ctx, c, bc, record, person, UnitNumbers.OfRoster(bc, record));
        var buffers = new List<InfoBuffer>
        {
            InfoBuffers.Of(ctx.Msg(ctx.Layout.Texts.TryGetValue("personalInfoLabel", out var piLab) ? piLab : null),
                InfoBuffers.Split(parts.Who).Concat(InfoBuffers.Split(parts.Info)).ToArray()),
            InfoBuffers.Of(ctx.Msg(ctx.Layout.Texts.TryGetValue("statsLabel", out var stLab) ? stLab : null),
                InfoBuffers.Split(parts.Stats).ToArray()),
        };
        if (tab == f.Int("statusTab"))
        {
            buffers.AddRange(
            [
                InfoBuffers.Labeled(parts.Equipment, ", "),
                InfoBuffers.Labeled(parts.Items, ", "),
                InfoBuffers.Labeled(parts.Arts, "; "),
                InfoBuffers.Sentences(parts.Abilities),
                InfoBuffers.Labeled(parts.Battalion, ", "),
            ]);
        }
        else if (tab == f.Int("skillsTab"))
        {
            buffers.AddRange(SkillsParts(ctx, c, bc, record, person).Select(s => InfoBuffers.Of(s.Heading, [.. s.Items])));
        }
        else if (tab == f.Int("classesTab") || tab == f.Int("classes2Tab"))
        {
            buffers.AddRange((ClassRows(ctx, c, bc, record, tab == f.Int("classesTab")) ?? [])
                .Select(r => InfoBuffers.Of(r.Heading, [.. r.Items])));
        }
        else if (tab == f.Int("notesTab") && ctx.Layout.Prep is { } notesRule)
        {
            buffers.AddRange(NotesText.Buffers(ctx, notesRule, person));
        }
        return InfoBuffers.PanelOf($"status:{w.Address:X}:{record:X}:{tab}", [.. buffers]);
    }

    private static UiWidget? Widget(MenuContext ctx, ulong cls)
    {
        foreach (var w in ctx.Widgets)
        {
            if (w.Class == cls) return w;
        }
        return null;
    }

    /// The roster record of the unit the panel shows.
    private static ulong? Record(MenuContext ctx, Fields f)
        => Widget(ctx, f["unitPanel"]) is { } panel
            && ctx.Mem.TryReadPointer(panel.Address + f["unitAt"], out var at) && at >= f["recordAt"]
            ? at - f["recordAt"] : null;

    /// A whole number out of the unit record, or null when the field or the bytes are missing.
    private static int? U8(MenuContext ctx, BattleContext bc, ulong record, string field)
        => bc.Layout.Tables["units"].Fields.TryGetValue(field, out var f)
            && BattleReader.Read(ctx.Mem, record + f.Offset, f.Type) is { } v ? (int)v : null;

    /// The Classes tab's text: each tier row as its heading and its classes.
    private static string? ClassesTab(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, bool first)
    {
        var rows = ClassRows(ctx, c, bc, record, first);
        return rows is { Count: > 0 }
            ? MenuView.Join(rows.Select(r => $"{r.Heading}: {string.Join(", ", r.Items)}").ToArray())
            : null;
    }

    /// The certified classes by tier, each as a tier heading and the class list. The first half
    /// leads with the starting and Unique tiers under one heading and then the beginner and
    /// intermediate tiers; the second half shows the advanced, special and master tiers.
    private static List<Box>? ClassRows(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record,
        bool first)
    {
        var f = c.Fields;
        // The first Classes tab groups the starting and Unique tiers under the Unique heading;
        // each entry is the heading row and the tier codes it covers.
        var shelves = first
            ? new[] { (f.Int("tierUnique"), new[] { f.Int("tierStart"), f.Int("tierUnique") }),
                (f.Int("tierBeginner"), new[] { f.Int("tierBeginner") }),
                (f.Int("tierIntermediate"), new[] { f.Int("tierIntermediate") }) }
            : new[] { (f.Int("tierAdvanced"), new[] { f.Int("tierAdvanced") }),
                (f.Int("tierSpecial"), new[] { f.Int("tierSpecial") }),
                (f.Int("tierMaster"), new[] { f.Int("tierMaster") }) };
        var shelf = new List<Box>();
        foreach (var (row, codes) in shelves)
        {
            // One unreadable tier drops the whole tab, so a half-read certification record is
            // never spoken as partial rows.
            if (ClassTiers.Of(bc, record, f["certified"], codes) is not { } tier)
            {
                return null;
            }
            var (classes, empty) = tier;
            // A tier whose heading text does not read is skipped rather than spoken without a
            // heading.
            if (ctx.Msg(c.Details?.For(row)) is not { } shelfHeading)
            {
                continue;
            }
            if (classes.Count > 0)
            {
                shelf.Add(new Box(shelfHeading, classes));
            }
            else if (!empty)
            {
                shelf.Add(new Box(shelfHeading, ["none certified"]));
            }
        }
        return shelf;
    }

    /// The highlighted field's words and help text, off the help box or the selected panel's entry.
    private static (string? Word, string? Words) Field(MenuContext ctx, WidgetClass c, BattleContext bc,
        FieldsRule fr, ulong record, Numbers? n)
    {
        var f = c.Fields;
        ulong[] rects = [.. PanelNames.Where(f.Has).Select(p => f[p])];
        var picked = FieldBox.Selected(ctx, fr, rects);
        if (FieldBox.Help(ctx, fr) is { } help)
        {
            var (name, expl) = help;
            if (picked is { } top
                && top.Item1.Class == f["classPanel"] && name == UnknownClass)
            {
                return ("Not certified", expl);
            }
            string? value = picked is { } sel
                && FieldBox.ValueKey(fr, sel.Item1.Class, sel.Item2, sel.Item3) is { } key ? Value(ctx, c, bc, record, n, key) : null;
            // Name and value are joined with a space when both read, so a stat field says its
            // label then its number; either one alone is used as it is.
            return (name == null ? value : value == null ? name : $"{name} {value}", expl);
        }
        if (picked is not { } pick)
        {
            return (null, null);
        }
        var (selected, cursor, _) = pick;
        var shown = ctx.U16Array(selected.Address + ctx.Layout.List["idCount"], selected.Address + ctx.Layout.List["ids"]);
        int? id = shown is not null && cursor < shown.Count ? shown[cursor] : null;
        if (selected.Class == f["equipPanel"] || selected.Class == f["itemsPanel"])
        {
            if (id is not { } slot)
            {
                return (null, null);
            }
            // 65535 is the slot id the list shows for an empty hand, so it is spoken as the
            // none-equipped word before any slot arithmetic; treating it as a slot number would
            // index far past the inventory.
            if (slot == 65535)
            {
                return (ctx.Msg(ctx.Layout.Text("noneEquipped")), null);
            }
            var inv = bc.Layout.Inventory;
            // Slot ids are one-based, so slot 1 is the record's first inventory entry; for example
            // slot 3 with a stride of 4 sits at record + offset + 8. The address is only read
            // after the range check below.
            var at = record + inv.Offset + (ulong)(slot - 1) * inv.Stride;
            // Slot 0 would wrap the unsigned offset and a slot above the count reads outside the
            // inventory, so both are rejected before the item and uses bytes are read.
            if ((slot < 1 || slot > inv.Slots || ctx.U16(at) is not { } item || ctx.U8(at + inv.Uses) is not { } uses))
            {
                return (null, null);
            }
            // An item id of 0 or 65535 marks a free inventory slot, so it is spoken as empty
            // rather than as an item.
            if (item == 0 || item == 65535)
            {
                return ("Empty", null);
            }
            var units = bc.Layout.Tables["units"].Fields;
            // The equipped fields hold the same one-based slot ids as the list, so a match means
            // the highlighted item is the one in hand.
            var worn = BattleReader.Read(ctx.Mem, record + units["equippedWeapon"].Offset, FieldType.U16) == slot
                || BattleReader.Read(ctx.Mem, record + units["equippedItem"].Offset, FieldType.U16) == slot;
            return (ItemBox.Words(ctx, bc, item, uses, worn), null);
        }
        if (selected.Class == f["magicPanel"] || selected.Class == f["classMagicPanel"])
        {
            if (id is not { } spell || spell == f.Int("noSpell"))
            {
                return ("Empty", null);
            }
            // With no matching learned spell the default record gives zero uses.
            var uses = RosterWords.Spells(ctx, bc, record).FirstOrDefault(s => s.Id == spell).Uses;
            var note = selected.Class == f["magicPanel"] ? RosterWords.SpellUses(ctx, bc, record, spell, uses) : null;
            return (ItemBox.Words(ctx, bc, fr.SpellFrom + spell, uses, false, note), null);
        }
        if (selected.Class == f["battalionPanel"] && ctx.Layout.Battalions is { } layout
            && BattalionsView.Own(ctx, layout, record + layout.Entry["atRecord"], true, true) is { } own)
        {
            var (who, style) = own;
            // On the gambit row the battalion's style is spoken when it has one; every other row,
            // and a battalion without a style, gives its owner words.
            return cursor == f.Int("gambitRow") && style is not null ? (style, null) : (who, null);
        }
        if (selected.Class == f["artsPanel"] && id is { } art && ArtWords(ctx, art) is { } artWords)
        {
            return (artWords, null);
        }
        return ("Empty", null);
    }

    /// An art's words: its name, weapon and cost on one line, then its description.
    private static string? ArtWords(MenuContext ctx, int art)
    {
        // Art numbers at or past the art count have no name or record, so they give no words.
        if (ctx.Layout.Abilities is not { } layout || art >= layout.Record.Int("artCount")
            || ctx.Msg(layout.Text("artNames").Plus(art)) is not { } name)
        {
            return null;
        }
        string? cost = layout.Arts.TryResolve(ctx.Mem, ctx.MainBase, out var base1) && ctx.U8(base1 + (ulong)art * layout.Art["stride"] + layout.Art["cost"]) is { } cval && ctx.Msg(layout.Text("cost")) is { } word ? $"{word} {cval}" : null;
        string? words = Join(name, AbilitiesView.ArtWeapon(ctx, art), cost);
        return MenuView.Join(words, ctx.Msg(layout.Text("artDescriptions").Plus(art)));
    }

    /// One scrolled stats widget's line text, numeric or derived from the record.
    private static string? Value(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, Numbers? n, string key)
    {
        var stat = Array.IndexOf(StatKeys, key);
        if (stat >= 0)
        {
            return n?.Stats[stat] is { } v ? v.ToString(C) : null;
        }
        // Skill keys carry their skill number after the five-letter prefix, so "skill3" gives
        // skill 3; digits only are accepted, so a sign or space fails the parse.
        if (key.StartsWith("skill", StringComparison.Ordinal)
            && int.TryParse(key[5..], System.Globalization.NumberStyles.None, C, out var seq)
            && ctx.U16(record + bc.Layout.Tables["units"].Fields["person"].Offset) is { } person)
        {
            return SkillValue(ctx, c, bc, record, person, seq, strength: true);
        }
        return key switch
        {
            "hp" => n?.MaxHp is { } h ? h.ToString(C) : null,
            "level" => U8(ctx, bc, record, "level") is { } lv ? lv.ToString(C) : null,
            "exp" => RosterWords.Exp(ctx, bc, record, U8(ctx, bc, record, "level")),
            _ => null,
        };
    }

    /// The pieces of the Status tab, kept apart for the segmented panel to group: who and the
    /// personal info, the number block, the equipment, the items, the arts, the abilities and
    /// the battalion.
    private sealed record Parts(string? Who, string? Info, string? Stats, string? Equipment, string? Items,
        string? Arts, string? Abilities, string? Battalion);

    /// A heading and its list, with the separator the list is spoken with.
    private sealed record Box(string Heading, IReadOnlyList<string> Items, string Separator = ", ");

    private static string? StatusTab(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, int person, Numbers? n)
    {
        var p = StatusParts(ctx, c, bc, record, person, n);
        return MenuView.Join(p.Who, p.Info, p.Stats, p.Equipment, p.Items, p.Arts, p.Abilities, p.Battalion);
    }

    private static Parts StatusParts(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, int person, Numbers? n)
    {
        var f = c.Fields;
        var who = Join(UnitInfoGender(bc, person), PersonalInfo.Words(ctx, bc, person),
            UnitInfo.Crests(bc, person, f.Int("noCrest")));
        var ucls = U8(ctx, bc, record, "class");
        var lev = U8(ctx, bc, record, "level");
        var exp = RosterWords.Exp(ctx, bc, record, lev) is { } ew && ctx.Msg(ctx.Layout.Text("exp")) is { } el ? $"{el} {ew}" : null;
        var parts = new[]
        {
            ucls is { } ui && bc.Layout.Texts["class"].Plus(ui) is var label ? bc.Msg(label) : null,
            UnitInfo.Affiliation(bc, person),
            lev is { } lv ? $"level {lv}" : null, exp,
            n?.MaxHp is { } mh ? $"HP {mh}" : null,
            n is not null && bc.Layout.Numbers is { } rules ? NumberWords.Stat(bc, n, rules.Int("moveStat"), true) : null,
        };
        string? info = Join(parts), stats = n is null ? null : NumberWords.Stats(bc, n, NumberWords.BoxStats, false, true);
        return new Parts(who, info, stats, Equipment(ctx, c, bc, record),
            RosterWords.Items(ctx, bc, record, false), DetailsView.Arts(ctx, c, record, true), ucls is { } ua ? DetailsView.Abilities(ctx, c, record, ua) : null, Battalion(ctx, record));
    }

    /// The unit's gender word, off the persons table.
    internal static string? UnitInfoGender(BattleContext bc, int person)
    {
        var persons = bc.Layout.Tables["persons"];
        if (!persons.Fields.TryGetValue("gender", out var field)
            || !bc.Layout.Texts.TryGetValue("gender", out var texts)
            || person < 0 || person >= persons.Count
            || !persons.Chain.TryResolve(bc.Mem, bc.Main, out var addr)
            || BattleReader.Read(bc.Mem, addr + (ulong)person * persons.Stride + field.Offset, field.Type) is not { } g
            || g < 0)
        {
            return null;
        }
        return bc.Msg(texts.Plus((int)g));
    }

    /// The equipped weapon and item as one labelled sentence, or null when neither slot reads or
    /// names anything.
    private static string? Equipment(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record)
    {
        var units = bc.Layout.Tables["units"].Fields;
        if (BattleReader.Read(ctx.Mem, record + units["equippedWeapon"].Offset, FieldType.U16) is not { } weapon
            || BattleReader.Read(ctx.Mem, record + units["equippedItem"].Offset, FieldType.U16) is not { } item)
        {
            return null;
        }
        // The spell base falls back to 4000 when the layout gives no unit record rule.
        var spellFrom = bc.Layout.UnitRecord?.SpellFrom ?? 4000;
        // A hand id below the spell base is a one-based inventory slot, hence the minus one; ids
        // at or past the base are spells, numbered from zero after the base.
        string? Hand(long id) => id == 65535 ? ctx.Msg(ctx.Layout.Text("noneEquipped"))
            : id < spellFrom ? RosterWords.Slot(ctx, bc, record, (int)id - 1)
            : Spell((int)id - spellFrom);

        string? Spell(int spell)
        {
            // When the unit's spell list has no entry for the spell, only the spell's name is
            // spoken, since there is no uses count to give.
            if (RosterWords.Spells(ctx, bc, record).Where(s => s.Id == spell).Select(s => (int?)s.Uses).FirstOrDefault() is not { } uses)
            {
                return ctx.Msg(ctx.Layout.Fields?.SpellNames.Plus(spellFrom + spell));
            }
            return RosterWords.SpellWords(ctx, bc, record, spell, uses);
        }
        var parts = new[] { Hand(weapon), Hand(item) }.Where(p => p is not null).ToList();
        return parts.Count > 0 && ctx.Msg(ctx.Layout.Text("equipmentLabel")) is { } label
            ? $"{label}: {string.Join(", ", parts)}" : null;
    }

    /// The battalion sentence: the label, the battalion's short words and its level.
    private static string? Battalion(MenuContext ctx, ulong record)
    {
        if (ctx.Layout.Battalions is not { } layout
            || BattalionsView.Short(ctx, layout, record + layout.Entry["atRecord"],
                attached: true, uses: true) is not { } own
            || ctx.Msg(ctx.Layout.Text("battalionLabel")) is not { } label)
        {
            return null;
        }
        string? info = BattalionsView.Level(ctx, layout, record + layout.Entry["atRecord"]);
        return $"{label}: {Join(own, info)}";
    }

    /// The Skills tab's text: each shelf as its heading and list, the skill levels one sentence
    /// per skill.
    private static string? SkillsTab(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, int person)
        => MenuView.Join(SkillsParts(ctx, c, bc, record, person)
            .SelectMany(p => p.Separator == ". "
                ? (IEnumerable<string>)[$"{p.Heading}: {p.Items[0]}", .. p.Items.Skip(1)]
                : (IEnumerable<string>)[$"{p.Heading}: {string.Join(p.Separator, p.Items)}"]).ToArray());

    /// The Skills tab as its shelves, learned magic, class magic and the skill levels, each a
    /// heading and its list, so the segmented reader groups what the tab draws apart.
    private static List<Box> SkillsParts(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record, int person)
    {
        var f = c.Fields;
        var noneLabel = ctx.Msg(ctx.Layout.Text("none"));
        var shelf = new List<Box>();
        List<string> learned = [.. RosterWords.Spells(ctx, bc, record).Select(s => RosterWords.SpellWords(ctx, bc, record, s.Id, s.Uses)).Where(s => s is not null).Select(s => s!)];
        if (ctx.Msg(ctx.Layout.Text("learnedMagicLabel")) is { } learnedLabel
            && (learned.Count > 0 || noneLabel is not null))
        {
            // An empty list is spoken as the none word, and the shelf is left out when that word
            // does not read either.
            shelf.Add(new Box(learnedLabel, learned is [] ? [noneLabel!] : learned));
        }

        var magic = new List<string>();
        if (Widget(ctx, f["classMagicPanel"]) is { } classMagic
            && ctx.U16Array(classMagic.Address + ctx.Layout.List["idCount"], classMagic.Address + ctx.Layout.List["ids"]) is { } saved)
        {
            foreach (var spell in saved)
            {
                // The class magic panel pads its list with the no-spell marker, which is skipped.
                if (spell != f.Int("noSpell") && ctx.Layout.Fields is { } fr
                    && ctx.Msg(fr.SpellNames.Plus(fr.SpellFrom + spell)) is { } spellName)
                {
                    magic.Add(spellName);
                }
            }
        }
        if (ctx.Msg(ctx.Layout.Text("classMagicLabel")) is { } classLabel
            && (magic.Count > 0 || noneLabel is not null))
        {
            shelf.Add(new Box(classLabel, magic is [] ? [noneLabel!] : magic));
        }

        var ranks = new List<string>();
        for (var k = 0; k < f.Int("skillCount"); k++)
        {
            if (bc.Layout.Texts.TryGetValue("skillNames", out var nt)
                && bc.Msg(nt.Plus(k)) is { } skill && SkillValue(ctx, c, bc, record, person, k, strength: true) is { } value)
            {
                ranks.Add($"{skill} {value}");
            }
        }
        // The skill levels heading is only added when at least one rank reads.
        if (ranks.Count > 0 && ctx.Msg(bc.Layout.Texts["skillLevel"]) is { } skillLabel)
        {
            shelf.Add(new Box(skillLabel, ranks, ". "));
        }

        return shelf;
    }

    /// One skill's words: its rank and step, with the unit's strength or weakness in it when asked.
    private static string? SkillValue(MenuContext ctx, WidgetClass c, BattleContext bc, ulong record,
        int person, int k, bool strength)
        => SkillWords(ctx, bc, record, k, c.Fields["skillExp"]) is not { } words ? null
            : Join(words, strength ? Strength(c, bc, person, k) : null);

    /// Rank and step: the max label when the step table needs nothing more, "N to next" while the
    /// points are below the need, and no step when the points run past it or the table does not
    /// read. `skillExp` is the record's experience span.
    internal static string? SkillWords(MenuContext ctx, BattleContext bc, ulong record, int k, ulong skillExp)
    {
        var f = bc.Layout.Tables["units"].Fields;
        if (ctx.U8(record + f["skillRanks"].Offset + (uint)k) is not { } rank
            || UnitRecord.RankName(rank) is not { } name
            || ctx.U16(record + skillExp + (uint)k * 2u) is not { } exp)
        {
            return null;
        }
        var steps = bc.Layout.Tables["skillSteps"];
        string? next = null;
        // The rank indexes the step table, so a rank at or past the table's count skips the step
        // and only the rank name is spoken.
        if (steps.Chain.TryResolve(bc.Mem, bc.Main, out var table) && rank < steps.Count
            && BattleReader.Read(bc.Mem, table + rank * steps.Stride + steps.Fields["need"].Offset, FieldType.U16) is { } need)
        {
            next = need == 0 ? ctx.Msg(ctx.Layout.Text("maxLabel"))
                : need < exp ? null : $"{need - exp} to next";
        }
        return Join(name, next);
    }

    /// Whether the unit's personal skill entry marks the skill as a strength or a weakness, or
    /// null for neither.
    private static string? Strength(WidgetClass c, BattleContext bc, int person, int k)
    {
        var persons = bc.Layout.Tables["persons"];
        var set = bc.Layout.Tables["personSkills"];
        if (person < 0 || person >= persons.Count || !persons.Chain.TryResolve(bc.Mem, bc.Main, out var addr)
            || BattleReader.Read(bc.Mem, (ulong)((long)addr + person * (long)persons.Stride) + persons.Fields["saveDataId"].Offset, FieldType.U8) is not { } map
            || map >= set.Count || !set.Chain.TryResolve(bc.Mem, bc.Main, out var at))
        {
            return null;
        }
        var bonus = BattleReader.Read(bc.Mem, (ulong)((long)at + map * (long)set.Stride) + set.Fields["strengths"].Offset + (uint)k, FieldType.U8);
        // The strength and weakness markers are layout values; any other byte means neither.
        return bonus == c.Fields.Int("strengthValue") ? "strength" : bonus == c.Fields.Int("weaknessValue") ? "weakness" : null;
    }

    /// <summary>
    /// Empty and null pieces are dropped, and nothing at all gives null so callers can leave the
    /// piece out.
    /// </summary>
    private static string? Join(params string?[] parts)
    {
        var shown = parts.Where(p => !string.IsNullOrEmpty(p)).ToList();
        return shown.Count > 0 ? string.Join(", ", shown) : null;
    }
}
