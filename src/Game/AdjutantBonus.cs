using System;
using System.Collections.Generic;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>One unit's adjutant bonus as the battle reads it: the support gate, then the pair
/// table keyed both ways, else the host's personal row - each read at the adjutant's rank
/// step.</summary>
internal static class AdjutantBonus
{
    /// <summary>The might, hit and avoid bonuses; all zero is no adjutant.</summary>
    internal readonly record struct Bonus(int Mt, int Hit, int Avo);

    /// <summary>
    /// None is a real zero bonus. A null Bonus? (default) means unreadable, and callers must not
    /// speak it as none.
    /// </summary>
    internal static readonly Bonus None = new(0, 0, 0);

    /// <summary>The host unit's bonus. Null when the records cannot be read - an invalid bonus
    /// must not speak as none.</summary>
    internal static Bonus? Of(BattleContext ctx, BattleUnit host)
    {
        // Only team 0 hosts carry an adjutant; other teams always read as none.
        if (host.Team != BattleReader.TeamPlayer)
            return None;
        var units = ctx.Layout.Tables["units"];
        // A layout without adjutant slots or fields reads as none, not unknown.
        if (ctx.Layout.AdjutantSlots is null || ctx.Layout.Numbers is not {} r
            || !units.Fields.ContainsKey("adjutantStep")
            || !units.Fields.ContainsKey("adjutantHost"))
            return None;
        if (!TryFind(ctx, r, host.Slot, out var rec, out var step))
            return default;       // the host's record unreadable: do not announce a fictional zero
        // A found search with record 0 means the host has no adjutant.
        if (rec == 0)
            return None;
        var person = units.Fields["person"];
        if (BattleReader.Read(ctx.Mem, rec + person.Offset, person.Type) is not {} adjutant)
            return default;
        // Steps are 1-based (1 to adjutantLevels), while Row takes a 0-based offset, so step 1
        // reads each field's first value.
        return Level(ctx, r, host.Person, (int)adjutant, step - 1);
    }

    /// <summary>The adjutant's person index from its record - null when unreadable or when the
    /// host has no adjutant.</summary>
    internal static int? PersonOf(BattleContext ctx, int hostSlot)
    {
        var units = ctx.Layout.Tables["units"];
        if (ctx.Layout.AdjutantSlots is null || ctx.Layout.Numbers is not {} r
            || !units.Fields.ContainsKey("adjutantStep")
            || !units.Fields.ContainsKey("adjutantHost")
            || !TryFind(ctx, r, hostSlot, out var rec, out _) || rec == 0)
            return null;
        var person = units.Fields["person"];
        return BattleReader.Read(ctx.Mem, rec + person.Offset, person.Type) is {} p
            ? (int)p
            : null;
    }

    /// <summary>Finds the adjutant record whose host field names the host slot, and its rank
    /// step; the record stays 0 when there is none. False when a record cannot be read.</summary>
    private static bool TryFind(BattleContext ctx, NumbersRule r, int host, out ulong rec, out int step)
    {
        rec = 0;
        step = 0;
        var t = ctx.Layout.Tables["units"];
        var hostF = t.Fields["adjutantHost"];
        var stepF = t.Fields["adjutantStep"];
        var (slots, count) = ctx.Layout.AdjutantSlots!.Value;
        for (var slot = slots; slot < slots + count; slot++)
        {
            // One unreadable slot fails the whole search, even when a later slot would match.
            if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is not {} record
                || BattleReader.Read(ctx.Mem, record + stepF.Offset, stepF.Type) is not {} st
                || BattleReader.Read(ctx.Mem, record + hostF.Offset, hostF.Type) is not {} h)
                return false;
            // A step outside 1 to adjutantLevels marks an unused slot. The first slot naming the
            // host wins.
            if (st < 1 || st > r.Int("adjutantLevels") || h != host)
                continue;
            rec = record;
            step = (int)st;
            return true;
        }
        // No matching slot is still a successful search: the record stays 0.
        return true;
    }

    /// <summary>The bonus at the given step by the battle lookup order: the support gate,
    /// then the pair table, else the host's personal row.</summary>
    private static Bonus? Level(BattleContext ctx, NumbersRule r, int host, int adjutant, int level)
    {
        // The support gate comes first; without a support pair there is no bonus at all.
        if (HasSupport(ctx, r, host, adjutant) is not {} has)
            return default;       // unreadable: do not announce a fictional zero
        if (!has)
            return None;
        if (!ctx.Layout.Tables.TryGetValue("adjutantPairs", out var pairs)
            || !pairs.Chain.TryResolve(ctx.Mem, ctx.Main, out var pb))
            return default;
        var hp = PairPerson(r, host);
        var ap = PairPerson(r, adjutant);
        for (var i = 0; i < pairs.Count; i++)
        {
            var rec = pb + (ulong)i * pairs.Stride;
            if (BattleReader.Read(ctx.Mem, rec + pairs.Fields["a"].Offset, pairs.Fields["a"].Type) is not {} a
                || BattleReader.Read(ctx.Mem, rec + pairs.Fields["b"].Offset, pairs.Fields["b"].Type) is not {} b)
                return default;   // unreadable mid-list
            // Pairs match in either order, and a matching pair row takes precedence over the
            // personal row.
            if (a == hp && b == ap || a == ap && b == hp)
                return Row(ctx, pairs, rec, level);
        }
        // Without a pair row, the host's personal row applies; a missing table, no row or a row
        // past the count reads as unknown.
        return ctx.Layout.Tables.TryGetValue("adjutantBonus", out var personal)
            && PersonRow(ctx, r, host) is {} row && row < personal.Count
            && personal.Chain.TryResolve(ctx.Mem, ctx.Main, out var rb)
                ? Row(ctx, personal, rb + (ulong)row * personal.Stride, level)
                : default;
    }

    /// <summary>Whether the pair appears in the support table, read both ways. A table missing
    /// from the build does not gate; unreadable is unknown.</summary>
    private static bool? HasSupport(BattleContext ctx, NumbersRule r, int host, int adjutant)
    {
        // A build without a support table does not gate any pair.
        if (!ctx.Layout.Tables.TryGetValue("supportPairs", out var supports))
            return true;
        if (!supports.Chain.TryResolve(ctx.Mem, ctx.Main, out var sb))
            return null;
        var hp = PairPerson(r, host);
        var ap = PairPerson(r, adjutant);
        for (var i = 0; i < supports.Count; i++)
        {
            var rec = sb + (ulong)i * supports.Stride;
            if (BattleReader.Read(ctx.Mem, rec + supports.Fields["a"].Offset, supports.Fields["a"].Type) is not {} a
                || BattleReader.Read(ctx.Mem, rec + supports.Fields["b"].Offset, supports.Fields["b"].Type) is not {} b)
                return null;
            if (a == hp && b == ap || a == ap && b == hp)
                return true;
        }
        return false;
    }

    /// <summary>Persons listed together share the pair rows of the list's first.</summary>
    private static int PairPerson(NumbersRule r, int person)
        => r.In("bylethPersons", person) ? r.List("bylethPersons")[0] : person;

    /// <summary>The person's row in the personal table: direct below the threshold, else through
    /// the save id. Out of range or unreadable reads no personal bonus.</summary>
    private static int? PersonRow(BattleContext ctx, NumbersRule r, int person)
    {
        // Below personalByPersonBelow the person index is the row itself. Persons in
        // personalBySaveFrom up to personalBySaveFrom + personalBySaveCount go through their
        // saveDataId.
        if (person < r.Int("personalByPersonBelow"))
            return person;
        var d = person - r.Int("personalBySaveFrom");
        return d >= 0 && d < r.Int("personalBySaveCount")
            && BattleMap.TableField(ctx, "persons", person, "saveDataId") is {} save ? (int)save : null;
    }

    private static Bonus? Row(BattleContext ctx, BattleTable table, ulong record, int level)
    {
        // The step picks the value that many bytes past each field's offset: step offset 2 on a
        // field at 4 reads record + 6.
        long? At(string name) => BattleReader.Read(ctx.Mem,
            (ulong)((long)(record + table.Fields[name].Offset) + level),
            table.Fields[name].Type);
        if (At("mt") is not {} mt || At("hit") is not {} hit || At("avo") is not {} avo)
            return default;
        return new Bonus((int)mt, (int)hit, (int)avo);
    }
}
