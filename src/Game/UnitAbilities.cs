namespace FE3HAccess.Game;

/// <summary>What the abilities page has to read from a unit's record: its personal
/// ability, its class's abilities, what it has equipped, and what it may still equip.</summary>
internal static class UnitAbilities
{
    /// <summary>The person's personal ability: the plus form once the save's count has
    /// reached the layout's threshold, else the base form.</summary>
    internal static int? Personal(MenuContext ctx, AbilitiesRule r, ulong record)
    {
        // Null when the person, table or personal entry cannot be read.
        if (Forms(ctx, r, record) is not var (person, ability, plus)) return null;
        // With no plus form there is nothing to choose, so the chapter count is not read at all.
        if (plus == r.Record.Int("noAbility")) return ability;
        if (!r.Chapter.TryResolve(ctx.Mem, ctx.MainBase, out var chapter)
            || ctx.U8(chapter) is not { } count) return null;
        // The persons listed in byleth switch to their plus form at their own threshold; everyone
        // else uses the save's part-two threshold.
        var from = r.Byleth.Contains(person)
            ? r.Person.Int("bylethPlusFrom") : ctx.Layout.Saves.Int("partTwoFrom");
        return count >= from ? plus : ability;
    }

    /// <summary>The record's person, and that person's base and plus personal abilities
    /// from the personal table.</summary>
    private static (int Person, int Ability, int Plus)? Forms(MenuContext ctx, AbilitiesRule r, ulong record)
    {
        var personal = r.Person;
        if (ctx.U16(record + r.Record["person"]) is not { } person) return null;
        var persons = ctx.Layout.Persons;
        // Person numbers index the persons table, whose saveDataId byte is then the row in the
        // personal table; both bounds are checked before reading.
        if (persons is null || person >= persons.Count
            || !persons.Table.TryResolve(ctx.Mem, ctx.MainBase, out var table)
            || ctx.U8(table + person * persons.Stride + personal["saveDataId"]) is not { } id
            || id >= personal.Int("count")
            || !r.Personal.TryResolve(ctx.Mem, ctx.MainBase, out var entries)) return null;
        var at = entries + id * personal["stride"];
        if (ctx.U8(at + personal["ability"]) is not { } ability
            || ctx.U8(at + personal["plus"]) is not { } plus) return null;
        return (person, ability, plus);
    }

    /// <summary>The ability slots the class record lists.</summary>
    internal static IReadOnlyList<int>? ClassAbilities(MenuContext ctx, AbilitiesRule r, int cls)
    {
        var f = r.Class;
        // A class outside 0..count-1 returns null instead of reading past the table.
        if (cls < 0 || cls >= f.Int("count") || !r.ClassTable.TryResolve(ctx.Mem, ctx.MainBase, out var table)) return null;
        var bytes = ctx.Bytes(table + (ulong)cls * f["stride"] + f["first"], f.Int("slots"));
        return bytes?.Select(b => (int)b).ToArray();
    }

    /// <summary>The skills equipped right now.</summary>
    internal static IReadOnlyList<int>? Equipped(MenuContext ctx, AbilitiesRule r, ulong record)
    {
        var bytes = ctx.Bytes(record + r.Record["equipped"], r.Record.Int("equippedSlots"));
        return bytes?.Select(b => (int)b).ToArray();
    }

    /// <summary>The arts equipped right now.</summary>
    internal static IReadOnlyList<int>? EquippedArts(MenuContext ctx, AbilitiesRule r, ulong record)
    {
        var bytes = ctx.Bytes(record + r.Record["artsEquipped"], r.Record.Int("artSlots"));
        return bytes?.Select(b => (int)b).ToArray();
    }

    /// <summary>The learned arts: those that require the record's class, and those any
    /// class may use that are not already equipped, in table order.</summary>
    internal static (IReadOnlyList<int> Class, IReadOnlyList<int> Any)? Arts(
        MenuContext ctx, AbilitiesRule r, ulong record)
    {
        var record_ = r.Record;
        var art = r.Art;
        var count = record_.Int("artCount");
        var stride = art.Int("stride");
        if (ctx.U8(record + record_["class"]) is not { } cls) return null;
        if (EquippedArts(ctx, r, record) is not { } equipped) return null;
        // One bit per art, rounded up to whole bytes: 20 arts need (20 + 7) / 8 = 3 bytes.
        var learned = ctx.Bytes(record + record_["artsLearned"], (count + 7) / 8);
        if (learned is null
            || !r.Arts.TryResolve(ctx.Mem, ctx.MainBase, out var table)) return null;
        // The whole arts table is read in one block and indexed by i * stride below.
        var bytes = ctx.Bytes(table, count * stride);
        if (bytes is null) return null;
        var forClass = new List<int>();
        var any = new List<int>();
        for (var i = 0; i < count; i++)
        {
            if (!Bit(learned, i)) continue;
            var required = bytes[i * stride + art.Int("requiredClass")];
            if (required == cls) forClass.Add(i);
            else if (required == art.Int("anyClass") && !equipped.Contains(i)) any.Add(i);
        }
        return (forClass, any);
    }

    /// <summary>
    /// Bit n lives in byte n / 8 at position n % 8, lowest bit first: bit 10 is byte 1, bit 2.
    /// </summary>
    private static bool Bit(byte[] bits, int n) => (bits[n / 8] >> n % 8 & 1) != 0;

    /// <summary>The learned skills that may still be equipped: not the personal ones, not
    /// hidden, not filtered out by the class tests, not already equipped; ordered by the
    /// skill table's sort byte, then by number.</summary>
    internal static IReadOnlyList<int>? Available(MenuContext ctx, AbilitiesRule r, ulong record)
    {
        var rec = r.Record;
        var skill = r.Skill;
        var count = rec.Int("abilityCount");
        var high = rec.Int("highFrom");
        var stride = skill.Int("stride");
        // Both personal forms are skipped below, whichever one the person has now.
        if (Forms(ctx, r, record) is not var (_, basic, plus)) return null;
        if (ctx.U8(record + rec["class"]) is not { } cls) return null;
        if (ClassAbilities(ctx, r, cls) is not { } classAbilities) return null;
        if (Equipped(ctx, r, record) is not { } equipped) return null;
        // Learned bits come in two arrays: skills below highFrom use the first, the rest the
        // second, indexed from highFrom.
        var low = ctx.Bytes(record + rec["learned"], high / 8);
        // With 100 skills and highFrom 64, the upper array is (100 - 64 + 7) / 8 = 5 bytes.
        var upper = ctx.Bytes(record + rec["learnedHigh"], (count - high + 7) / 8);
        if (low is null || upper is null) return null;
        if (!r.Skills.TryResolve(ctx.Mem, ctx.MainBase, out var table)) return null;
        var bytes = ctx.Bytes(table, count * stride);
        if (bytes is null) return null;
        var list = new List<int>();
        for (var i = 0; i < count; i++)
        {
            if (i == basic || i == plus
                || (i < high ? !Bit(low, i) : !Bit(upper, i - high))) continue;
            var at = i * stride;
            var flags = bytes[at + skill.Int("flags")];
            var class_ = bytes[at + skill.Int("classOnly")];
            if ((flags & skill.Int("hiddenBit")) != 0) continue;
            // A class-ability skill is skipped when the current class already gives it; any other
            // skill with a class byte up to classLimit is kept only for that one class.
            if ((flags & skill.Int("classAbilityBit")) != 0
                    ? classAbilities.Contains(i) : class_ <= skill.Int("classLimit") && class_ != cls)
                continue;
            if (equipped.Contains(i)) continue;
            list.Add(i);
        }
        // Sort byte first, skill number breaking ties, so equal sort bytes keep a stable numeric
        // order.
        return list.OrderBy(a => bytes[a * stride + skill.Int("sort")]).ThenBy(a => a).ToArray();
    }
}
