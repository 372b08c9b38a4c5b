namespace FE3HAccess.Game;

/// <summary>
/// One finished round of faculty training, read from the result screen. The first reading for
/// a unit and skill is the starting point; once the skill's rank or exp differs from it and
/// holds the same value over two polls, one line describes the gain. Anything new on the
/// screen re-arms it.
/// </summary>
internal sealed class TrainingWatch
{
    internal void Reset()
    {
        _seen = null;
        _changed = null;
        _said = false;
        _gone = 0;
    }

    internal string? Update(MenuContext ctx)
    {
        WidgetClass? screen = ctx.Layout.Classes.FirstOrDefault(k => k.Kind == WidgetKind.TrainingResult);
        if (screen == null || ctx.BattleCtx() is not { } bc) return null;
        Fields f = screen.Fields;
        ulong rowClass = f["row"];
        UiWidget? row = null;
        // The last row widget of the class is the one read.
        foreach (UiWidget w in ctx.Widgets) if (w.Class == rowClass) row = w;
        // The screen can be missing for a poll, so it takes the forget run to let it go.
        if (row is not { } r)
        {
            // Only a run of misses as long as ForgetPolls forgets the unit, so one dropped poll
            // keeps the baseline.
            if (++_gone >= ctx.Layout.ForgetPolls) Reset();
            return null;
        }
        _gone = 0;
        if (FacultyTraining.UnitRecord(ctx, bc, r.Address + f["unitAt"], f["recordBack"]) is not { } unit
            || ctx.I32(r.Address + f["skillAt"]) is not { } skill || skill < 0 || skill >= f.Int("skills")) return null;
        IReadOnlyDictionary<string, BattleField> fields = bc.Layout.Tables["units"].Fields;
        if (ctx.U8(unit + fields["skillRanks"].Offset + (ulong)skill) is not { } rank
            || ctx.U16(unit + f["skillExp"] + (ulong)skill * 2) is not { } exp) return null;
        // A new unit or skill starts over: its first reading is what a change is measured from.
        if (_seen is not { } seen || seen.Unit != unit || seen.Skill != skill)
        {
            _seen = (unit, skill, rank, exp);
            _changed = null;
            _said = false;
            return null;
        }
        // Held back once said, and while nothing has changed yet.
        if (_said || (rank == seen.Rank && exp == seen.Exp)) return null;
        // A differing pair must repeat on the next poll before it counts, so a value still moving
        // is not said.
        if (_changed is not { } first || first.Rank != rank || first.Exp != exp)
        {
            // A new pair may still be settling: keep it and wait for the next poll to match it.
            _changed = (rank, exp);
            return null;
        }
        // Said once per unit and skill; only a new pairing or a reset speaks again.
        _said = true;
        int? gain = LectureResults.Gain(bc, seen.Rank, seen.Exp, rank, exp);
        return FacultyTraining.ResultLine(ctx, bc, screen, unit, skill, gain);
    }

    /// <summary>The first reading for the pairing: the unit, the skill, and its fields.</summary>
    private (ulong Unit, int Skill, int Rank, int Exp)? _seen;
    /// <summary>The latest changed pair, kept until a poll confirms it.</summary>
    private (int Rank, int Exp)? _changed;
    private bool _said;
    private int _gone;
}
