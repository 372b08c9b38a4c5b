using FE3HAccess.Gamedata;
using FE3HAccess.Memory;
namespace FE3HAccess.Game;
///<summary>What an adjutant is worth to its host.</summary>
internal static class AdjutantBonus
{
    ///<summary>An adjutant's might, hit and avoid bonus to its host.</summary>
    internal readonly record struct Bonus(int Mt, int Hit, int Avo);
    internal static readonly Bonus None = new(0, 0, 0);
    ///<summary>The bonus the host's adjutant gives it now: a pair row for the two if there is one, else the host's own row of the adjutant bonus table. None without an adjutant; null when a read fails.</summary>
    internal static Bonus? Of(BattleContext ctx, BattleUnit host)
    {
        var units = ctx.Layout.Tables["units"];
        // A layout without adjutant slots, numbers or fields has no adjutants to read, so that is
        // no bonus rather than a failure.
        if (ctx.Layout.AdjutantSlots is not (var first, var count) || ctx.Layout.Numbers is not { } r
            || !units.Fields.TryGetValue("adjutantStep", out var fStep) || !units.Fields.TryGetValue("adjutantHost", out var fHost))
            return None;
        for (int i = first; i < first + count; i++)
        {
            if (BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, i) is not { } rec
                || BattleReader.Read(ctx.Mem, rec + fStep.Offset, fStep.Type) is not { } step
                || BattleReader.Read(ctx.Mem, rec + fHost.Offset, fHost.Type) is not { } hostSlot)
                return null;
            // Step 0 means no adjutant level yet; steps above the level count are ignored, and
            // only an adjutant whose host slot is this host counts.
            if (step < 1 || step > r.Int("adjutantLevels") || hostSlot != host.Slot) continue;
            if (BattleReader.Read(ctx.Mem, rec + units.Fields["person"].Offset, units.Fields["person"].Type) is not { } wears)
                return null;
            // Steps run from 1 while the bonus columns run from 0, so step 1 reads column 0.
            return Level(ctx, r, host.Person, (int)wears, (int)step - 1);
        }
        return None;
    }
    ///<summary>A pair row matches either way round; failing that, the host's own row.</summary>
    private static Bonus? Level(BattleContext ctx, NumbersRule r, int host, int adjutant, int level)
    {
        if (!ctx.Layout.Tables.TryGetValue("adjutantPairs", out var pairs) || !pairs.Chain.TryResolve(ctx.Mem, ctx.Main, out var at))
            return null;
        // Both ids are folded first so a pair row naming the player character matches whichever of
        // its ids is worn.
        int a = PairPerson(r, host), b = PairPerson(r, adjutant);
        for (int i = 0; i < pairs.Count; i++)
        {
            ulong rec = at + (ulong)i * pairs.Stride;
            if (BattleReader.Read(ctx.Mem, rec + pairs.Fields["a"].Offset, pairs.Fields["a"].Type) is not { } x
                || BattleReader.Read(ctx.Mem, rec + pairs.Fields["b"].Offset, pairs.Fields["b"].Type) is not { } y)
                return null;
            // A pair may be stored in either order, host first or adjutant first.
            if (x == a && y == b || x == b && y == a)
                return Row(ctx, pairs, rec, level);
        }
        if (ctx.Layout.Tables.TryGetValue("adjutantBonus", out var t) && PersonRow(ctx, r, host) is { } n && n < t.Count
            && t.Chain.TryResolve(ctx.Mem, ctx.Main, out var base_))
            return Row(ctx, t, base_ + (ulong)n * t.Stride, level);
        return null;
    }
    ///<summary>Any of the player character's ids stands for the first of them.</summary>
    private static int PairPerson(NumbersRule r, int person)
        => r.In("bylethPersons", person) ? r.List("bylethPersons")[0] : person;
    ///<summary>A host's row in the adjutant bonus table — its own, or for a save-backed one the row of the id it wears.</summary>
    private static int? PersonRow(BattleContext ctx, NumbersRule r, int person)
    {
        // Ids below the limit own a row; ids in the save range take the row of the id they wear,
        // and any other id has none.
        if (person < r.Int("personalByPersonBelow")) return person;
        int n = person - r.Int("personalBySaveFrom");
        return n >= 0 && n < r.Int("personalBySaveCount") && BattleMap.TableField(ctx, "persons", person, "saveDataId") is { } id
            ? (int)id : null;
    }
    private static Bonus? Row(BattleContext ctx, BattleTable t, ulong rec, int level)
    {
        // Each bonus is a run of bytes one per level, so the level is added to the field offset.
        long? At(string name) => BattleReader.Read(ctx.Mem, (ulong)((long)(rec + t.Fields[name].Offset) + level), t.Fields[name].Type);
        return At("mt") is { } m && At("hit") is { } h && At("avo") is { } a ? new Bonus((int)m, (int)h, (int)a) : null;
    }
}
