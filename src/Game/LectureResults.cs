/*
 * Polls the end-of-week results screen and reports what each student gained. On the first poll
 * with the screen up, Update takes a per-student baseline of skill ranks, exp and learned skills.
 * After that it reports a change only once two polls in a row agree, then moves that student's
 * baseline forward. Every line said is kept for Panel, and Row speaks the focused student once the
 * list has been scrolled to its end. Held and the _gone counter cover leaving the screen: pending
 * changes are said on the first poll away, and everything resets after ForgetPolls polls away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FE3HAccess.Game
{
    // The end-of-week results screen: what each student gained, said once the figures have settled.
    internal sealed class LectureResults
    {
        /// <summary>
        /// Null means no baseline has been taken yet, and Row and Panel stay silent until there is
        /// one.
        /// </summary>
        private Dictionary<int, State>? _base;
        private string? _title;
        /// <summary>
        /// Counts polls in a row spent away from the results screen; every poll that finds the
        /// screen sets it back to 0.
        /// </summary>
        private int _gone;
        /// <summary>
        /// The last list cursor Row saw, null until its first read.
        /// </summary>
        private int? _cursor;
        /// <summary>
        /// Set once the cursor lands on the last student; Row only starts reading rows after that.
        /// </summary>
        private bool _scrolled;

        /// <summary>
        /// Keeps the "+d" gain figure free of culture-specific number formatting.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        internal void Reset()
        {
            _base  = null;
            _seen.Clear();
            _said.Clear();
            _title = null;
            _gone  = 0;
            _cursor = null;
            _scrolled = false;
        }

        internal string? Row(MenuContext ctx)
        {
            if (_base != null && ctx.Layout.Classes.FirstOrDefault(k => k.Kind == WidgetKind.WeekResults) is WidgetClass cls
                && ctx.BattleCtx() is BattleContext bc && Find(ctx, cls.Class) is UiWidget w
                && ctx.ListState(w.Address) is { } state)
            {
                (int cur, IReadOnlyList<int> items) = state;
                List<(int P, ulong Rec)> ord = Students(ctx, bc, cls);
                // The list must match Students' order one to one, or the cursor can't be mapped to
                // a student.
                if (items.Count != ord.Count || cur < 0 || cur >= ord.Count) return null;

                // reachedEnd is taken before this poll updates _scrolled, so landing on the last
                // row doesn't speak it; only a later move does. A first call, with no earlier
                // cursor, never counts as a move.
                bool moved = _cursor is int c && c != cur, reachedEnd = _scrolled;
                _cursor = cur;
                if (cur == ord.Count - 1) _scrolled = true;
                if (!moved || !reachedEnd) return null;

                (int p, ulong rec) = ord[cur];
                WidgetClass? goals = ctx.Layout.Classes.FirstOrDefault(k => k.Kind == WidgetKind.Goals);
                return MenuView.Join(ctx.PersonName(p),
                    goals != null ? GoalsView.FocusAndMotivation(ctx, goals, bc, rec, p) : null);
            }
            return null;
        }

        /// <summary>
        /// The line count is part of the panel key, so each added line gives a different key.
        /// </summary>
        internal Panel? Panel()
            => _base != null && _said.Count > 0
                ? InfoBuffers.PanelOf($"weekResults:{_said.Count}",
                    InfoBuffers.Of(_title ?? "Results", _said.ToArray()))
                : null;

        internal string? Update(MenuContext ctx)
        {
            WidgetClass? cls = ctx.Layout.Classes.FirstOrDefault(k => k.Kind == WidgetKind.WeekResults);
            if (cls == null || ctx.BattleCtx() is not BattleContext bc) return null;

            // Only while the results screen itself is up.
            if (Find(ctx, cls.Class) is not UiWidget _w || !ResultsTitle(ctx, cls))
            {
                // Away from the screen with no baseline there is nothing held, and _gone is not
                // counted.
                if (_base is null) return null;

                // On the first poll away, the settled deltas still held are said; after enough polls away, all is forgotten.
                string? held = _gone == 0 ? Held(ctx, bc, cls) : null;
                // Once _gone reaches ForgetPolls, the baseline, pending readings and said lines
                // all go, and a later return starts over with a fresh baseline and title.
                if (++_gone >= ctx.Layout.ForgetPolls) Reset();
                return held;
            }
            _gone = 0;

            // The first poll on the screen takes the baseline and says the title.
            List<(int P, ulong Rec)> order = Students(ctx, bc, cls);
            if (_base is null)
            {
                var base0 = new Dictionary<int, State>();
                foreach ((int p, ulong rec) in order)
                {
                    // One unreadable student abandons the whole baseline for this poll, so the
                    // next poll tries again from scratch.
                    if (Read(ctx, bc, cls, rec) is not State s) return null;
                    base0[p] = s;
                }
                if (base0.Count == 0) return null;

                _base  = base0;
                // The title is said only once, on the poll that takes the baseline.
                _title = ctx.Msg(cls.Texts["results"]);
                return _title;
            }

            var said = new List<string>();
            foreach ((int p, ulong rec) in order)
            {
                // Students who weren't listed when the baseline was taken are skipped.
                if (!_base.TryGetValue(p, out State? baseline)) continue;

                if (Read(ctx, bc, cls, rec) is not State now) continue;

                // A student back at the baseline drops any pending reading.
                if (now.Same(baseline))
                {
                    _seen.Remove(p);
                    continue;
                }

                // One poll can catch a figure midway up its climb. Two polls running on the same figures is the settle.
                if (!_seen.TryGetValue(p, out var held) || !held.Now.Same(now))
                {
                    // A first sighting, or figures still moving, is held until the next poll. E.g.
                    // baseline exp 10, then polls reading 30, 50, 50: the 30 and the first 50 are
                    // held, and the second 50 is said.
                    _seen[p] = (rec, now);
                    continue;
                }

                _seen.Remove(p);
                // Moving the baseline forward means the next change is measured from these
                // figures, not from when the screen opened.
                _base[p] = now;
                if (Line(ctx, bc, cls, p, rec, baseline, now) is string row) said.Add(row);
            }

            _said.AddRange(said);
            // This poll's lines are joined into one utterance and also kept for the panel.
            return said.Count > 0 ? MenuView.Join(said.ToArray()) : null;
        }

        // The changes seen once but not yet confirmed when the screen went away.
        private string? Held(MenuContext ctx, BattleContext bc, WidgetClass c)
        {
            // Pending readings are said unconfirmed, since no second poll will come to settle
            // them; _seen is emptied either way.
            if (_base == null || _seen.Count == 0) return null;
            var said = new List<string>();
            foreach ((int p, (ulong rec, State now)) in _seen)
            {
                if (!_base.TryGetValue(p, out State? baseline)) continue;
                if (Line(ctx, bc, c, p, rec, baseline, now) is string row) said.Add(row);
            }
            _seen.Clear();
            _said.AddRange(said);
            return said.Count > 0 ? MenuView.Join(said.ToArray()) : null;
        }

        private static bool ResultsTitle(MenuContext ctx, WidgetClass c)
            => Find(ctx, c.Fields["titleWidget"]) is UiWidget w
                && ctx.I32(w.Address + c.Fields["titleAt"]) == c.Fields.Int("resultsTitle");

        private static UiWidget? Find(MenuContext ctx, ulong cls)
        {
            foreach (UiWidget w in ctx.Widgets) if (w.Class == cls) return w;
            return null;
        }

        private readonly Dictionary<int, (ulong Rec, State Now)> _seen = new();
        private readonly List<string>                            _said = new();

        // The students in the order the screen lists them: those outside the wolves range first, then the wolves.
        private static List<(int P, ulong Rec)> Students(MenuContext ctx, BattleContext bc, WidgetClass c)
        {
            Fields f = c.Fields;
            var students = new List<(int P, ulong Rec)>();
            // A missing roster rule or an unresolved table gives an empty list, which leaves
            // Update without a baseline.
            if (bc.Layout.Roster is not { } rule || !rule.Table.TryResolve(bc.Mem, bc.Main, out ulong start))
                return students;

            for (int i = 0; i < rule.Count; i++)
            {
                ulong rec = start + (ulong)i * rule.Stride;
                // Person ids above 1200 or below firstStudent are skipped, as are ids that can't
                // be read.
                if (ctx.U16(rec + rule.Person) is not ushort p || p > 1200 || p < f.Int("firstStudent")) continue;
                // Only students whose army byte has the armyBit mask set are kept.
                if (ctx.U8(rec + f["army"]) is not byte army || (army & f.Int("armyBit")) == 0) continue;

                students.Add((p, rec));
            }
            // OrderBy is stable, so students keep roster order within each group.
            return students.OrderBy(s => s.P < f.Int("wolvesFrom") || s.P > f.Int("wolvesTo") ? 0 : 1).ToList();
        }

        private sealed record State(byte[] Ranks, ushort[] Exps, SkillState? Skills)
        {
            /// <summary>
            /// Two null Skills count as the same; one null and one not differ.
            /// </summary>
            internal bool Same(State o) => Ranks.SequenceEqual(o.Ranks) && Exps.SequenceEqual(o.Exps)
                && (Skills is { } a
                    ? o.Skills is { } b && a.Arts.SequenceEqual(b.Arts)
                        && a.Abilities.SequenceEqual(b.Abilities) && a.AbilitiesHigh.SequenceEqual(b.AbilitiesHigh)
                        && a.Spells.SequenceEqual(b.Spells)
                    : o.Skills is null);
        }

        // Each skill's rank byte and exp word off the unit record, with the learned skills beside them.
        private static State? Read(MenuContext ctx, BattleContext bc, WidgetClass c, ulong rec)
        {
            int n = c.Fields.Int("skills");
            var ranks = new byte[n];
            var exps  = new ushort[n];
            ulong at = rec + bc.Layout.Tables["units"].Fields["skillRanks"].Offset;
            for (int k = 0; k < n; k++)
            {
                // Ranks are consecutive bytes at the units table's skillRanks offset, and exps are
                // consecutive 16-bit words from the skillExp field; any failed read makes the
                // whole state null.
                if (ctx.U8(at + (ulong)k) is not byte r || ctx.U16(rec + c.Fields["skillExp"] + (ulong)k * 2) is not ushort x) return null;
                ranks[k] = r;
                exps[k]  = x;
            }
            return new State(ranks, exps, SkillState.OfRecord(bc, rec));
        }

        private static string? Line(MenuContext ctx, BattleContext bc, WidgetClass c, int person, ulong rec, State before, State now)
        {
            if (ctx.PersonName(person) is not string who) return null;
            var parts = new List<string> { who };

            // Each changed skill: its name with the points gained where they can be worked out, then its rank now.
            for (int k = 0; k < now.Ranks.Length; k++)
            {
                // Only skills whose rank or exp moved get a part.
                if (now.Ranks[k] == before.Ranks[k] && now.Exps[k] == before.Exps[k]) continue;
                if (SkillName(ctx, k) is not string name) continue;
                if (StatusView.SkillWords(ctx, bc, rec, k, c.Fields["skillExp"]) is not string cell) continue;

                // With no computable gain the part starts with the bare name, as in "Name, now
                // cell"; with a gain of 40 it reads "Name +40, rank up, now cell".
                string? dp = Gain(bc, before.Ranks[k], before.Exps[k], now.Ranks[k], now.Exps[k]) is int d
                    ? string.Create(C, $"{name} +{d}") : name;
                string pts = dp is not null ? dp + ", " : "";
                parts.Add(now.Ranks[k] > before.Ranks[k] ? pts + "rank up, now " + cell : pts + "now " + cell);
            }

            if (before.Skills is { } a && now.Skills is { } b)
                parts.AddRange(SkillState.Gains(bc, a, b).Learned);

            // A line holding only the name has nothing to report, so it gives null.
            return parts.Count > 1 ? MenuView.Join(parts.ToArray()) : null;
        }

        private static string? SkillName(MenuContext ctx, int k)
            => ctx.Layout.Prep is { } p ? ctx.Msg(p.Word("skillNames").Plus(k)) : null;

        // Points gained between two readings: the exp difference at the same rank, or, one rank up, what the old
        // rank still needed plus the new exp. Any other change, or a step table that can't be read, gives nothing.
        internal static int? Gain(BattleContext bc, int rank0, int exp0, int rank1, int exp1)
        {
            // A drop in exp at the same rank is not a gain and gives null.
            if (rank1 == rank0) return exp1 < exp0 ? null : exp1 - exp0;
            if (rank1 != rank0 + 1) return null;

            BattleTable t = bc.Layout.Tables["skillSteps"];
            // The step entry is indexed by the old rank, and its need must be at least the old
            // exp.
            if (rank0 < 0 || rank0 >= t.Count || !t.Chain.TryResolve(bc.Mem, bc.Main, out ulong at)
                || BattleReader.Read(bc.Mem, (ulong)((long)at + rank0 * (long)t.Stride) + t.Fields["need"].Offset, FieldType.U16) is not long need || need < exp0)
                return null;
            // E.g. rank 2 at 80 exp, now rank 3 at 20 exp, with need 100: 100 - 80 + 20 = 40.
            return (int)(need - exp0) + exp1;
        }
    }
}
