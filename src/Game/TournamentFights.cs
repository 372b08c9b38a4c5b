using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal static class TournamentFights
{
    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    // The match card, before the bout or once it is decided: who fights, at what level and with what
    // weapon, HP against HP, and which round it is.
    internal static MenuView Match(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var fields = c.Fields;
        var at = w.Address;
        if (ctx.BattleCtx() is not { } bc
            || ctx.I32(at + fields["leftPerson"]) is not { } left
            || ctx.I32(at + fields["rightPerson"]) is not { } right
            || ctx.I32(at + fields["leftHp"]) is not { } leftHp
            || ctx.I32(at + fields["rightHp"]) is not { } rightHp
            || ctx.PersonName(left) is not { } leftName
            || ctx.PersonName(right) is not { } rightName
            || ctx.Msg(c.Texts["hp"]) is not { } hpWord)
            return null;

        // With both HP at zero there is no winner to report, so the card is not voiced.
        if (leftHp <= 0 && rightHp <= 0)
            return null;

        string state;
        string values;
        if (leftHp > 0 && rightHp > 0)
        {
            state = "before";
            values = $"{Fighter(ctx, bc, c, at + fields["leftUnit"], left, leftName, leftHp, hpWord)}"
                   + $", against {Fighter(ctx, bc, c, at + fields["rightUnit"], right, rightName, rightHp, hpWord!)}";
        }
        else if (leftHp > 0)
        {
            state = "won";
            values = string.Create(C, $"{leftName} won, {hpWord} {leftHp}");
        }
        else
        {
            state = "lost";
            values = string.Create(C, $"{leftName} lost, {rightName} {hpWord} {rightHp}");
        }

        // The right fighter and the state are part of the key, so a new opponent or a decided bout
        // is voiced again on the same widget.
        return new($"tournamentMatch:{at:X}:{right}:{state}", Title(ctx, c, at), values);
    }

    // The title won, the item gained unless it is hidden, and the gold rewarded.
    internal static MenuView Congratulations(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        string spoken = null;
        if (ctx.Tournament is { Won: true } state
            && state.Title is { } title
            && state.RewardGold is { } prize
            && state.RewardItem is { } item
            && ctx.Msg(c.Texts["names"].Plus(title)) is { } name)
        {
            // A hidden reward item is left out and only the gold is spoken.
            string gained = !ctx.Tournament.ItemHidden && ItemBox.Name(ctx, item) is { } reward
                ? GameText.Clean(ctx.RawMsg(c.Texts["gained"])?.Replace("\u001B%s1", reward))
                : null;
            string rewarded = GameText.Clean(ctx.RawMsg(c.Texts["rewarded"])?.Replace("\u001B%d1", prize.ToString("N0", C)));
            spoken = MenuView.Join(name, gained, rewarded);
        }

        // The key records whether the details were read, so the line is spoken again once they
        // become available.
        return new($"tournamentCongrats:{w.Address:X}:{spoken != null}", MenuView.Join("Congratulations!", spoken), null);
    }

    // Lost: the banked sum is what is kept.
    internal static MenuView End(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (ctx.Tournament is { Won: false } state
            && state.PrizeWon is { } banked and > 0
            && GameText.Clean(ctx.RawMsg(c.Texts["rewarded"])?.Replace("\u001B%d1", banked.ToString("N0", C))) is { } rewarded)
            return new($"tournamentEnd:{w.Address:X}:{banked}", rewarded, null);
        return null;
    }

    // One fighter: "Ashe, level 9, hp 30, Iron Sword".
    static string Fighter(MenuContext ctx, BattleContext bc, WidgetClass c,
        ulong unitAt, int person, string name, int hp, string hpWord)
    {
        var uf = bc.Layout.Tables["units"].Fields;
        string level = null;
        string weapon = null;
        // The picked pointer lands recordBack bytes in, not at the table row itself.
        if (ctx.Mem.TryReadPointer(unitAt, out var unit) && unit > c.Fields["recordBack"]
            && unit - c.Fields["recordBack"] is var rec
            && ctx.U16(rec + uf["person"]!.Offset) is { } who && who == person)
        {
            level = ctx.U8(rec + uf["level"]!.Offset) is { } lv
                && ctx.Msg(c.Texts["level"]) is { } lvWord
                ? string.Create(C, $"{lvWord} {lv}")
                : null;
            weapon = Weapon(ctx, bc, rec);
        }

        return string.Join(", ", new[] { name, level, string.Create(C, $"{hpWord} {hp}"), weapon }
            .Where(s => s != null));
    }

    // Inventory slot, or a spell id.
    static string Weapon(MenuContext ctx, BattleContext bc, ulong rec)
    {
        if (!bc.Layout.Tables["units"].Fields.TryGetValue("equippedWeapon", out var f)
            || ctx.U16(rec + f.Offset) is not { } slot)
            return null;
        // 0 and the all-ones value both mean nothing equipped.
        if (slot == 0 || slot == ushort.MaxValue)
            return null;

        var ur = bc.Layout.UnitRecord;
        // Values from SpellFrom upward are item ids used directly, not inventory slots.
        if (ur != null && slot >= ur.SpellFrom)
            return ItemBox.Name(ctx, slot);

        var box = bc.Layout.Inventory;
        // Slots are 1-based, so slot 1 is read at the inventory offset itself, and a slot past the
        // last one gives no weapon.
        return slot <= box.Slots
            && ctx.U16(rec + box.Offset + (ulong)(slot - 1) * box.Stride) is { } gear
            ? ItemBox.Name(ctx, gear)
            : null;
    }

    // "Quarterfinals, Prize 3,000 gold": named by how many rounds are left, with the round's prize when it
    // can be read.
    static string Title(MenuContext ctx, WidgetClass c, ulong a)
    {
        if (ctx.Tournament?.Round is not { } round)
            return null;

        var fields = c.Fields;
        var index = round - 1;
        // Rounds are counted from the end. With 4 rounds, round 2 has index 1, leaving 4 - 1 = 3,
        // which is the quarterfinals. Any round further from the end falls back to the numbered
        // text.
        string title = (fields.Int("rounds") - index) switch
        {
            3 => ctx.Msg(c.Texts["quarterfinals"]),
            2 => ctx.Msg(c.Texts["semifinals"]),
            1 => ctx.Msg(c.Texts["finals"]),
            _ => GameText.Clean(ctx.RawMsg(c.Texts["round"])?.Replace("\u001B%d1", round.ToString(C))),
        };

        return MenuView.Join(title, Prize(ctx, c, a, index) is { } prize
            && ctx.Msg(c.Texts["prize"]) is { } prizeWord
            && ctx.Msg(c.Texts["gold"]) is { } goldWord
            ? $"{prizeWord} {prize.ToString("N0", C)} {goldWord}"
            : null);
    }


    // The gold of round `index`: taken from the table record whose item is the widget's reward item and
    // whose round prizes add up to the widget's reward gold. Matching records that disagree give nothing.
    internal static int? Prize(MenuContext ctx, WidgetClass c, ulong a, int index)
    {
        var fields = c.Fields;
        var rounds = fields.Int("rounds");
        // The index must be inside the record's prize list, since it picks one of the `rounds`
        // prize slots that are read below.
        if (index < 0 || index >= rounds
            || c.Table is not { } chain || !chain.TryResolve(ctx.Mem, ctx.MainBase, out var resource)
            || ctx.I32(a + fields["rewardGold"]) is not { } prize
            || ctx.I32(a + fields["rewardItem"]) is not { } item
            || !ctx.Mem.TryReadPointer(resource + fields["tableCount"], out var groups)
            || ctx.I32(groups + 4) is not { } count)
            return null;

        int? found = null;
        // The group count comes from the game's memory, so it is capped at 256 to bound the scan.
        // Each group entry is 24 bytes after an 8-byte header, and the payload pointer sits 8
        // bytes into the entry.
        for (var g = 0; g < Math.Min(count, 256); g++)
            // The group's payload.
            if (ctx.Mem.TryReadPointer(resource + 8 + (ulong)g * 24 + 8, out var rec)
                && rec != 0
                && ctx.U16(rec + fields["recordItem"]) is { } recItem && recItem == item)
            {
                // Sum the round prizes, keeping the one for `index`.
                var sum = 0;
                int? rp = null;
                for (var i = 0; i < rounds; i++)
                {
                    // A round prize that cannot be read makes the whole lookup give nothing,
                    // rather than leaving a partial sum that could match the wrong record.
                    if (ctx.U16(rec + fields["recordPrizes"] + (ulong)i * 2) is not { } p) return null;
                    sum += p;
                    if (i == index) rp = p;
                }

                if (sum == prize)
                {
                    // Two records that both match the item and the total but name different gold
                    // for this round make the prize ambiguous, so nothing is spoken. Matches that
                    // agree collapse to one value.
                    if (found is { } earlier && earlier != rp) return null;
                    found = rp;
                }
            }
        return found;
    }
}
