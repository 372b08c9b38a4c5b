/*
 * Builds text views of a unit's abilities and combat-arts screens by reading live widget and unit
 * memory. Read finds the unit record and the cursor on the focused list. Ability or ArtAt turns
 * that row into an id plus the reason it sits there. Abilities and CombatArts then build the
 * heading line, the item text and the optional tooltip. Side 0 is the unit's own slot list and
 * side 1 the available list; modes 4 and 5 also read the opposite list and report it as a trade.
 * ArtWeapon, ArtCost, ArtRow and UnitLine are internal so other views can reuse them.
 */
namespace FE3HAccess.Game;

internal static class AbilitiesView
{
    /// <summary>
    /// Record is the unit record address, Row and Count the cursor and row count of the list on
    /// Side, and Box is whether a tooltip box is shown. Other is the opposite list's cursor and
    /// count in modes 4 and 5, and Mode keeps the raw side value for the view id.
    /// </summary>
    readonly record struct Screen(ulong Record, int Side, int Row, int Count, bool Box)
    {
        internal (int, int)? Other { get; init; }
        internal int Mode { get; init; }
    }

    const string Empty = "Empty";

    static Screen? Read(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var f = c.Fields;
        int side, mode;
        (int, int)? other = null;
        // The record address is the unit pointer minus the unitAt offset, so a smaller pointer is
        // rejected. Only the side values 0, 1, 4 and 5 pass.
        if (!ctx.Mem.TryReadPointer(w.Address + f["unit"], out var u) || u < f["unitAt"]
            || ctx.I32(w.Address + f["side"]) is not { } s || s is < 0 or > 5 or 2 or 3)
            return null;
        mode = s;
        // Raw 0 and 4 read the left list, and 1 and 5 read the right list.
        side = s is 0 or 4 ? 0 : 1;
        if (Row(ctx, f, side) is not var (row, count))
            return null;
        // In modes 4 and 5 an unreadable opposite list makes the whole screen unreadable.
        if (s >= 4)
        {
            if (Row(ctx, f, 1 - side) is not { } o)
                return null;
            other = o;
        }
        // The tooltip counts as shown when any widget of the box class has the boxShown bit set in
        // its flags byte.
        var box = ctx.Widgets.Any(o => o.Class == f["box"]
            && ctx.U8(o.Address + f["boxFlags"]) is { } b && (b & f["boxShown"]) != 0);
        return new(u - f["unitAt"], side, row, count, box) { Other = other, Mode = mode };
    }

    /// <summary>The unit's ability under the cursor and why (personal / class / equipped).</summary>
    static (int, string?)? Ability(MenuContext ctx, AbilitiesRule r, ulong record, int side, int row, int count)
    {
        // noAbility is the sentinel for an empty row. slots and equippedSlots set the fixed layout
        // of the unit's own list.
        var a = r.Record;
        int none = a.Int("noAbility"), slots = r.Class.Int("slots"), fixedSlots = a.Int("equippedSlots");
        // Own-list layout: row 0 is personal, rows 1 to slots are class abilities, and the rest
        // are equipped. Example: slots 5 and equippedSlots 5 need a count of 11, row 3 gives
        // list[2] and row 8 gives equipped[2].
        if (side == 0)
        {
            if (count != 1 + slots + fixedSlots)
                return null;
            if (row == 0)
                return UnitAbilities.Personal(ctx, r, record) is { } id ? (id, r.Words["personal"]) : null;
            if (row <= slots)
            {
                if (ctx.U8(record + a["class"]) is { } c && UnitAbilities.ClassAbilities(ctx, r, c) is { } list
                    && ctx.Msg(r.Text("class")) is { } word)
                    return (list[row - 1], word);
                return null;
            }
            return UnitAbilities.Equipped(ctx, r, record) is { } equipped
                ? (equipped[row - 1 - slots], r.Words["equipped"]) : null;
        }
        // On the available side, rows past the end of the list yield the noAbility sentinel, with
        // no reason tag.
        if (UnitAbilities.Available(ctx, r, record) is not { } av || !Fits(av.Count, count))
            return null;
        return (row < av.Count ? av[row] : none, null);
    }

    internal static MenuView? Abilities(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Any missing piece gives null instead of a partial view.
        if (ctx.Layout.Abilities is not { } r || Read(ctx, w, c) is not { } s
            || Ability(ctx, r, s.Record, s.Side, s.Row, s.Count) is not var (ability, tag))
            return null;
        var none = r.Record.Int("noAbility");
        var name = ability != none ? ctx.Msg(r.Text("names").Plus(ability)) : Empty;
        if (name == null)
            return null;
        var line = s.Side == 0 ? UnitLine(ctx, r, s.Record) : ctx.Msg(r.Text("available"));
        // A trade needs a real ability at the other list's cursor. An empty row there drops the
        // whole view.
        if (s.Other is var (prow, pcount))
        {
            if (Ability(ctx, r, s.Record, 1 - s.Side, prow, pcount) is not var (other, _)
                || other == none || ctx.Msg(r.Text("names").Plus(other)) is not { } oname)
                return null;
            line = MenuView.Join((ctx.Msg(r.Text("trade")) ?? "Trade") + ": " + oname, line);
        }
        // The description is only read while the box is shown and the row holds an ability.
        var box = !s.Box || ability == none ? null : ctx.Msg(r.Text("descriptions").Plus(ability));
        // The id joins widget address, record and mode, and Place carries the row and count.
        return new($"abilities:{w.Address:X}:{s.Record:X}:{s.Mode}", line, tag == null ? name : name + ", " + tag, box)
            { Position = s.Row, Place = (s.Row, s.Count) };
    }

    /// <summary>One side's cursor and row count, or null when the list is unreadable.</summary>
    static (int, int)? Row(MenuContext ctx, Fields f, int side)
    {
        // There must be exactly one list widget of that side's class. Its count must be 1 to 256
        // and its cursor must lie in [0, count).
        var list = ctx.Widgets
            .Where(o => o.Class == (side == 0 ? f["left"] : f["right"])).ToList();
        return list.Count == 1
            && ctx.I32(list[0].Address + ctx.Layout.List["cursor"]) is { } c
            && ctx.I32(list[0].Address + ctx.Layout.List["count"]) is { } n and > 0 and <= 256
            && c >= 0 && c < n ? (c, n) : null;
    }

    internal static MenuView? CombatArts(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Layout.Abilities is not { } r || Read(ctx, w, c) is not { } s
            || UnitAbilities.Arts(ctx, r, s.Record) is not (var personal, var available)
            || ArtAt(ctx, r, s.Record, s.Side, s.Row, s.Count, personal, available) is not var (art, tag))
            return null;
        // artCount is the empty-slot sentinel: any id at or above it counts as no art.
        var none = r.Record.Int("artCount");
        var line = s.Side == 0 ? UnitLine(ctx, r, s.Record) : ctx.Msg(r.Text("availableArts"));
        if (s.Other is var (prow, pcount))
        {
            if (ArtAt(ctx, r, s.Record, 1 - s.Side, prow, pcount, personal, available) is not var (o, _) || o >= none
                || ctx.Msg(r.Text("artNames").Plus(o)) is not { } oname)
                return null;
            line = MenuView.Join((ctx.Msg(r.Text("trade")) ?? "Trade") + ": " + oname, line);
        }
        if (art >= none)
            return new($"combatArts:{w.Address:X}:{s.Record:X}:{s.Mode}", line, Empty, null)
                { Position = s.Row, Place = (s.Row, s.Count) };
        var artFields = r.Art;
        var stride = artFields.Int("stride");
        // Each art record is stride bytes, at list + art × stride in the resolved art table.
        if (!r.Arts.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            || ctx.Bytes(list + (ulong)(art * stride), stride) is not { } rec
            || ctx.Msg(r.Text("artNames").Plus(art)) is not { } name)
            return null;
        var cost = ctx.Msg(r.Text("cost")) is { } cw ? FormattableString.Invariant($"{cw} {rec[artFields.Int("cost")]}") : null;
        var weapon = ArtWeapon(ctx, art);
        // Parts are joined in the order name, weapon, reason and cost, skipping any that are null.
        var info = string.Join(", ", new[] { name, weapon, tag, cost }.Where(p => p != null));
        // The tooltip puts bonuses and range first, then the art's description.
        var box = s.Box
            ? MenuView.Join(Box(ctx, r, rec), ctx.Msg(r.Text("artDescriptions").Plus(art)))
            : null;
        return new($"combatArts:{w.Address:X}:{s.Record:X}:{s.Mode}", line, info, box)
            { Position = s.Row, Place = (s.Row, s.Count) };
    }

    /// <summary>The weapon an art needs: a relic's name, or the weapon types it conditions on;
    /// none or all of them is the same for everyone.</summary>
    internal static string? ArtWeapon(MenuContext ctx, int art)
    {
        // Needs both the weapons field and the weaponNames texts. Without them no weapon is named.
        if (ctx.Layout.Abilities is not { } r || !r.Art.Has("weapons")
            || !r.Texts.TryGetValue("weaponNames", out var names)
            || !r.Arts.TryResolve(ctx.Mem, ctx.MainBase, out var list))
            return null;
        var o = list + (ulong)art * r.Art["stride"];
        // A relic with a readable item name takes priority over the weapon-type bits.
        if (r.Art.Has("relic") && ctx.U16(o + r.Art["relic"]) is { } relic && ItemBox.Name(ctx, relic) is { } rn)
            return rn;
        if (ctx.U8(o + r.Art["weapons"]) is not { } bits)
            return null;
        // Example: with 4 kinds, all is 15. Bits 0 or 15 give null, and bits 5 give kinds 0 and 2
        // joined with "or".
        var n = r.Art.Int("weaponKinds");
        var all = (1 << n) - 1;
        if ((bits & all) == 0 || (bits & all) == all)
            return null;
        var kinds = new List<string>();
        for (var i = 0; i < n; i++)
            if ((bits & 1 << i) != 0 && ctx.Msg(names.Plus(i)) is { } word)
                kinds.Add(word);
        return kinds.Count == 0 ? null : string.Join(" or ", kinds);
    }

    /// <summary>
    /// Same cost text as CombatArts, read straight from the art record in memory.
    /// </summary>
    internal static string? ArtCost(MenuContext ctx, int art)
        => ctx.Layout.Abilities is { } r && r.Arts.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            && ctx.U8(list + (ulong)art * r.Art["stride"] + r.Art["cost"]) is { } cost
            && ctx.Msg(r.Text("cost")) is { } word
            ? FormattableString.Invariant($"{word} {cost}") : null;

    /// <summary>A combat-art slot's art and why it's there: equipped slots first, personal arts after.</summary>
    static (int, string?)? ArtAt(MenuContext ctx, AbilitiesRule r, ulong record, int side, int row, int count,
        IReadOnlyList<int> personal, IReadOnlyList<int> available)
    {
        // Own-list layout is artSlots equipped arts, then the unit's personal arts.
        var slots = r.Record.Int("artSlots");
        var none = r.Record.Int("artCount");
        if (side != 0)
            return Fits(available.Count, count) ? (row < available.Count ? available[row] : none, null) : null;
        // Example: 3 slots and 2 personal arts need a count of 5. Row 4 then gives personal[1],
        // tagged with the personalArt word.
        if (count != slots + personal.Count)
            return null;
        if (row < slots)
            return UnitAbilities.EquippedArts(ctx, r, record) is { } equipped ? (equipped[row], null) : null;
        return ctx.Msg(r.Text("personalArt")) is not { } word ? null : (personal[row - slots], word);
    }

    /// <summary>The art's bonuses and range, for the tooltip.</summary>
    static string? Box(MenuContext ctx, AbilitiesRule r, byte[] rec)
    {
        // Passing true lists might and hit even when they are zero.
        var bonuses = Bonuses(ctx, r, rec, true);
        var range = RangeWords(ctx, r, rec);
        if (range != null)
            bonuses.Add(range);
        return bonuses.Count == 0 ? null : string.Join(", ", bonuses);
    }

    /// <summary>Might, hit, critical and avoid, read signed. With <paramref name="all"/> might and hit are
    /// always listed; otherwise only bonuses that are not zero.</summary>
    static List<string> Bonuses(MenuContext ctx, AbilitiesRule r, byte[] rec, bool all)
    {
        var art = r.Art;
        var list = new List<string>();
        // Each entry holds a label key, a record field, and whether it is kept at zero when all is
        // set.
        foreach (var (key, field, always) in new[] { ("mt", "might", true), ("hit", "hit", true), ("crit", "crit", false), ("avo", "avoid", false) })
        {
            // The byte is read signed, so 0xFE shows as -2. Zero and positive values get a plus
            // sign.
            var n = (sbyte)rec[art.Int(field)];
            if (!(all && always) && n == 0)
                continue;
            // A bonus whose label text is missing is left out.
            if (ctx.Msg(r.Text(key)) is { } w)
                list.Add(FormattableString.Invariant($"{w} {(n < 0 ? '-' : '+')}{Math.Abs(n)}"));
        }
        return list;
    }

    static string? RangeWords(MenuContext ctx, AbilitiesRule r, byte[] rec)
    {
        int min = rec[r.Art.Int("minRange")], max = rec[r.Art.Int("maxRange")];
        if (ctx.Msg(r.Text("rng")) is not { } rw)
            return null;
        // Example: min 1 and max 2 give "1 to 2". Min 0 and max 3, or equal values, give only the
        // max.
        return min != max && min != 0
            ? FormattableString.Invariant($"{rw} {min} to {max}")
            : FormattableString.Invariant($"{rw} {max}");
    }

    /// <summary>One combat art's row: name, weapon and cost, and its bonuses when <paramref name="bonuses"/> is set.
    /// With <paramref name="box"/> also the tooltip text: bonuses not in the row, range, effectiveness and
    /// the description.</summary>
    internal static (string Tag, string? Box)? ArtRow(MenuContext ctx, int art, bool box,
        int weaponEffective = 0, bool bonuses = true, MsgRef? effLabel = null)
    {
        // Ids outside 0 to artCount-1 are rejected before any memory read.
        if (ctx.Layout.Abilities is not { } r || art < 0 || art >= r.Record.Int("artCount"))
            return null;
        var f = r.Art;
        var stride = f.Int("stride");
        if (!r.Arts.TryResolve(ctx.Mem, ctx.MainBase, out var list)
            || ctx.Bytes(list + (ulong)(art * stride), stride) is not { } rec
            || ctx.Msg(r.Text("artNames").Plus(art)) is not { } name)
            return null;
        var cost = ctx.Msg(r.Text("cost")) is { } w ? FormattableString.Invariant($"{w} {rec[f.Int("cost")]}") : null;
        // Row bonuses list only non-zero values.
        var bonusList = bonuses ? Bonuses(ctx, r, rec, false) : new List<string>();
        var tag = string.Join(", ", new[] { name, ArtWeapon(ctx, art), cost }.Where(p => p != null).Concat(bonusList));
        if (!box)
            return (tag, null);
        // When the row already lists bonuses the tooltip starts empty. Otherwise it lists the full
        // bonuses.
        var stats = bonuses ? new List<string>() : Bonuses(ctx, r, rec, true);
        if (RangeWords(ctx, r, rec) is { } range)
            stats.Add(range);
        var eff = f.Has("effective") ? rec[f.Int("effective")] : 0;
        // The art's own effectiveness flags are ORed with the flags the caller passes in
        // weaponEffective.
        if (ItemBox.EffWords(ctx, eff | weaponEffective, effLabel) is { } word)
            stats.Add(word);
        return (tag, MenuView.Join(stats.Count == 0 ? null : string.Join(", ", stats), ctx.Msg(r.Text("artDescriptions").Plus(art))));
    }

    internal static string? UnitLine(MenuContext ctx, AbilitiesRule r, ulong record)
    {
        var f = r.Record;
        // The person name is required. Class and level are each added only if they can be read.
        if (ctx.U16(record + f["person"]) is not { } person || ctx.PersonName(person) is not { } name)
            return null;
        var parts = new List<string> { name };
        if (ctx.U8(record + f["class"]) is { } type && ctx.Msg(r.Text("classNames").Plus(type)) is { } cw)
            parts.Add(cw);
        if (ctx.U8(record + f["level"]) is { } level)
            parts.Add(FormattableString.Invariant($"level {level}"));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// An empty list still shows one row, so rows 0 with count 1 fits. Any other mismatch is
    /// rejected.
    /// </summary>
    static bool Fits(int rows, int count) => count == rows || (rows == 0 && count == 1);
}
