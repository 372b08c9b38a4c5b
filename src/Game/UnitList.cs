/*
 * Turns the unit list widget into a MenuView: View reads the army field and the open tab, joins
 * their names into a header, and picks the row under the cursor. For a battle army the row comes
 * from that team's on-map units, read through Row and Equipment. For the prep army it comes from
 * roster records reached through the widget's row pointers, read through PrepRow and
 * RosterEquipment. Row falls back to a name, class, level and HP sheet when the tab gives nothing,
 * while PrepRow falls back only when no known tab is open.
 */
using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>The unit list widget: each army's battle roster and the preparation list.</summary>
internal static class UnitList
{
    /// <summary>
    /// The list's header (the army shown and the open tab) and the row under the cursor.
    /// `null` outside a battle or when the list has no valid position.
    /// </summary>
    internal static MenuView View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        Fields o = c.Fields;
        BattleContext bc = ctx.BattleCtx();
        // The list state gives the cursor slot and the entry list, and the slot must index that
        // list or there is no view at all.
        if (bc is null || ctx.ListState(w.Address) is not (var slot, var entries) || slot < 0 || slot >= entries.Count)
            return null;

        int? viewing = ctx.I32(w.Address + o["army"]);
        // Maps the army field to a team number. The ally and third armies count only when the
        // layout defines them, and any other value, such as the prep army, leaves team null.
        int? team = viewing == o.Int("yourArmy") ? 0
            : viewing == o.Int("enemyArmy") ? 1
            : o.Has("allyArmy") && viewing == o.Int("allyArmy") ? 2
            : o.Has("thirdArmy") && viewing == o.Int("thirdArmy") ? 3
            : null;

        // The tab is found by scanning every widget of the tab bar class, and the last one holding
        // a value from 0 to 15 wins.
        int? tab = null;
        foreach (UiWidget t in ctx.Widgets)
            if (t.Class == o["tabBar"])
                if (ctx.I32(t.Address + o["tab"]) is int v && v >= 0 && v < 16) tab = v;

        // Either part of the header is null when its number could not be read.
        string[] head = [viewing is int f ? ctx.Msg(c.Details?.For(f)) : null, tab is int g ? ctx.Msg(c.Items?.For(g)) : null];
        string list = MenuView.Join(head);

        string row = null;
        if (team is int ar)
        {
            // Kept in the order BattleReader yields them, so an entry's value is an index into
            // this filtered list.
            List<BattleUnit> left = [.. BattleReader.Units(ctx.Mem, ctx.MainBase, ctx.Battle).Where(u => u.OnMap && u.Team == ar)];
            int pick = entries[slot];
            // A widget whose entry count differs from the on-map count of that team gives no row,
            // so a list out of step with the map reads nothing rather than the wrong unit.
            if (entries.Count == left.Count && pick >= 0 && pick < left.Count)
                row = Row(ctx, c, bc, left[pick], tab);
        }
        else if (o.Has("prepArmy") && viewing == o.Int("prepArmy"))
            row = PrepRow(ctx, c, bc, w, entries[slot], tab);

        // The key carries the widget address, army and tab, so a change in any of them gives a
        // different key.
        return new MenuView($"unitList:{w.Address:X}:{viewing}:{tab}", list, row)
            { Position = slot, Place = (slot, entries.Count) };
    }

    /// <summary>One row of the prep list: the unit's name and the open tab's words, or its class, level, experience and HP.</summary>
    private static string PrepRow(MenuContext ctx, WidgetClass c, BattleContext bc, UiWidget w, int row, int? tab)
    {
        Fields o = c.Fields;
        // Row pointers sit 8 bytes apart from prepRows, so row 3 is read at prepRows plus 24. A
        // failure at any link from pointer to record, person and name leaves the row null.
        if (row < 0 || row >= o.Int("prepRowCount")
            || !ctx.Mem.TryReadPointer(w.Address + o["prepRows"] + (ulong)row * 8, out var item)
            || Roster.RecordOfInventory(bc, item) is not { } record
            || Roster.Person(bc, record) is not { } person
            || ctx.PersonName(person) is not { } name) return null;
        CultureInfo en = CultureInfo.InvariantCulture;

        // The open tab says what the row reads out.
        if (tab is int t)
        {
            // A matching tab returns its words even when they are null, so the recruit sheet below
            // is read only when no known tab is open.
            if (o.Has("equipmentTab") && t == o.Int("equipmentTab")) return Named(RosterEquipment(ctx, bc, record), name);
            if (o.Has("battalionsTab") && t == o.Int("battalionsTab"))
                return ctx.Layout.Battalions is { } bt ? Named(BattalionsView.Short(ctx, bt, record + bt.Entry["atRecord"], true, false), name) : null;
            if (o.Has("skillsTab") && t == o.Int("skillsTab")) return Named(UnitRecord.SkillListAt(bc, record), name);
            if (o.Has("statsTab") && t == o.Int("statsTab")) return Named(UnitNumbers.OfRoster(bc, record) is { } n ? NumberWords.Stats(bc, n, NumberWords.TabStats, false, true) : null, name);
            if (o.Has("combatTab") && t == o.Int("combatTab")) return Named(UnitNumbers.OfRoster(bc, record) is { } n2 ? NumberWords.Combat(bc, n2, NumberWords.TabCombat, true) : null, name);
        }

        // Otherwise, the standing recruit sheet.
        IReadOnlyDictionary<string, BattleField> units = bc.Layout.Tables["units"].Fields;
        int? job = ctx.U8(record + units["class"].Offset), lv = ctx.U8(record + units["level"].Offset);
        // Experience is read only once the level has been read.
        ushort? expV = lv.HasValue ? ctx.U16(record + units["exp"].Offset) : null;
        // Experience is spoken when the record is known to have joined, or when that can't be told
        // and the value is above zero. With a level need of 100 and experience 40 it reads as the
        // exp word, then "40 of 100".
        string expWords = lv is int m && expV is ushort x && (UnitRecord.Joined(bc, record) ?? x > 0)
            && UnitRecord.Need(bc, m) is int nd && ctx.Msg(ctx.Layout.Text("exp")) is { } word
            ? string.Create(en, $"{word} {x} of {nd}")
            : null;
        // Both sides of the HP figure are the roster max, so 30 reads "HP 30 of 30".
        string health = UnitNumbers.OfRoster(bc, record)?.MaxHp is int max ? string.Create(en, $"HP {max} of {max}") : null;
        return string.Join(", ", new[]
        {
            name,
            job is int cls ? bc.Msg(bc.Layout.Texts["class"].Plus(cls)) : null,
            lv is int lvv ? string.Create(en, $"level {lvv}") : null,
            expWords,
            health,
        }.Where(p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>What the roster record is set up to fight with. The offsets live in the layout.</summary>
    private static string RosterEquipment(MenuContext ctx, BattleContext bc, ulong record)
    {
        IReadOnlyDictionary<string, BattleField> units = bc.Layout.Tables["units"].Fields;
        // Both equipped ids and the unit record rule must be readable, or there are no equipment
        // words.
        if (bc.Layout.UnitRecord is not { } rule || ctx.U16(record + units["equippedWeapon"].Offset) is not ushort weapon
            || ctx.U16(record + units["equippedItem"].Offset) is not ushort item) return null;
        ulong inventory = record + bc.Layout.Inventory.Offset;

        // Item ids count from 1 into the inventory, so id 1 names slot 0, and NoItem reads as the
        // none-equipped text.
        string itemName = item == rule.NoItem ? ctx.Msg(ctx.Layout.Text("noneEquipped"))
            : DetailsView.Row(ctx, bc, inventory, item - 1, false, false);
        // With no weapon, only the item is spoken.
        if (weapon == rule.NoItem) return itemName;
        // Ids from SpellFrom up are spells: with SpellFrom 200, weapon 203 is spell 3. The name is
        // looked up with the full id, while the uses are looked up by spell number.
        if (weapon >= rule.SpellFrom)
        {
            int spell = weapon - rule.SpellFrom;
            int uses = RosterWords.Spells(ctx, bc, record).FirstOrDefault(s => s.Id == spell).Uses;
            string name = ctx.Msg(ctx.Layout.Text("magicNames").Plus(weapon));
            // The spell needs both its name and the item name, and the uses words are dropped when
            // missing.
            return name is null || itemName is null ? null : string.Join(", ", new[] { name, RosterWords.SpellUses(ctx, bc, record, spell, uses), itemName }.Where(p => p is not null));
        }
        string weaponName = DetailsView.Row(ctx, bc, inventory, weapon - 1, false, false);
        return weaponName is not null && itemName is not null ? weaponName + ", " + itemName : null;
    }

    /// <summary>
    /// One battle-list row: the unit's name and the open tab's words, or, when there are none,
    /// its name, class, level, experience on the info tab, and HP.
    /// </summary>
    private static string Row(MenuContext ctx, WidgetClass c, BattleContext bc, BattleUnit u, int? tab)
    {
        Fields o = c.Fields;
        CultureInfo en = CultureInfo.InvariantCulture;
        string name = bc.UnitName(u);

        string body = null;
        // Each tab is only matched when the layout defines it.
        if (tab is int t && o.Has("equipmentTab") && t == o.Int("equipmentTab"))
            body = Tab(Equipment(ctx, bc, u), name);
        else if (tab is int b && o.Has("battalionsTab") && b == o.Int("battalionsTab"))
            body = ctx.Layout.Battalions is { } rule
                && UnitRecord.BattalionAttached(bc, u.Slot) is bool attached
                && bc.Layout.Tables["units"].Chain.TryResolve(ctx.Mem, ctx.MainBase, out var ba)
                ? Tab(BattalionsView.Short(ctx, rule, ba + (ulong)u.Slot * bc.Layout.Tables["units"].Stride + rule.Entry["atRecord"], attached, false), name)
                : null;
        else if (tab is int s && o.Has("skillsTab") && s == o.Int("skillsTab"))
            body = Tab(UnitRecord.SkillList(bc, u.Slot), name);
        else if (tab is int i && o.Has("statsTab") && i == o.Int("statsTab"))
            body = Tab(UnitNumbers.Of(bc, u.Slot) is { } n ? NumberWords.Stats(bc, n, NumberWords.TabStats, false, true) : null, name);
        else if (tab is int y && o.Has("combatTab") && y == o.Int("combatTab"))
            body = Tab(UnitNumbers.Of(bc, u.Slot) is { } n2 ? NumberWords.Combat(bc, n2, NumberWords.TabCombat, true) : null, name);
        // A tab that gave no words falls through to the header sheet, unlike the prep list.
        if (body is not null) return body;

        // No tab's words: the header again.
        string health = string.Create(en, $"HP {u.Hp} of {Math.Max(bc.MaxHp(u), u.Hp)}");
        string level = string.Create(en, $"level {u.Level}");
        string expWords = null;
        // Experience is added only on the info tab.
        if (tab is int tb && o.Has("infoTab") && tb == o.Int("infoTab")
            && UnitRecord.Exp(bc, u) is int x && UnitRecord.Need(bc, u.Level) is int need
            && ctx.Msg(ctx.Layout.Text("exp")) is { } word)
            expWords = string.Create(en, $"{word} {x} of {need}");
        return string.Join(", ", new[] { name, bc.ClassName(u), level, expWords, health }.Where(p => !string.IsNullOrEmpty(p)));
    }
    /// <summary>
    /// Same reading as RosterEquipment, but the record is found from the unit's slot in the units
    /// table, and spell uses come from the battle unit.
    /// </summary>
    private static string Equipment(MenuContext ctx, BattleContext bc, BattleUnit u)
    {
        if (UnitRecord.Equipped(bc, u.Slot) is not (var weapon, var item)
            || bc.Layout.UnitRecord is not { } rule
            || !bc.Layout.Tables["units"].Chain.TryResolve(ctx.Mem, ctx.MainBase, out var ba)) return null;
        ulong inventory = ba + (ulong)u.Slot * bc.Layout.Tables["units"].Stride + bc.Layout.Inventory.Offset;
        string itemName = item == rule.NoItem ? ctx.Msg(ctx.Layout.Text("noneEquipped")) : DetailsView.Row(ctx, bc, inventory, item - 1, false, false);
        if (weapon == rule.NoItem) return itemName;
        // Without a magic name the weapon words are null, and so is the whole result.
        string weaponName = weapon < rule.SpellFrom
            ? DetailsView.Row(ctx, bc, inventory, weapon - 1, false, false)
            : ctx.Msg(ctx.Layout.Text("magicNames").Plus(weapon)) is { } ml
                ? string.Join(", ", new[] { ml, DetailsView.SpellUses(ctx, bc, u, weapon - rule.SpellFrom) }.Where(p => p is not null))
                : null;
        return weaponName is not null && itemName is not null ? weaponName + ", " + itemName : null;
    }

    /// <summary>Puts the unit's name ahead of the prep row's tab words.</summary>
    private static string Named(string body, string name) =>
        body is null ? null : name + ", " + body;

    /// <summary>Puts the unit's name ahead of whatever tab's words it read out.</summary>
    private static string Tab(string body, string name) =>
        body is null ? null : string.Join(", ", new[] { name, body }.Where(p => !string.IsNullOrEmpty(p)));
}
