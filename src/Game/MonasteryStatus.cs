/*
 * Builds the monastery status menu from game memory in two shapes: a single spoken string (Words)
 * and a boxed window (Panel). Both call Read, which fills one Parts record, so the two views
 * always show the same data. The professor level, activity points, experience and to-next values
 * are gathered only when the layout has a prep rule and the professor level can be read. The date,
 * funds and goals are read in every case. Goals walks a per-quest status byte array and picks a
 * text column for each quest from its status flag. Any piece that cannot be read stays null.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The monastery status menu: the date and section, the activity points, the
/// professor level with its experience, the funds and the current goals.
/// </summary>
internal static class MonasteryStatus
{
    /// <summary>
    /// Invariant culture keeps digit grouping and number text the same whatever the system locale
    /// is.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static string? Words(MenuContext ctx, WalkStatusLayout s, string section)
    {
        Parts p = Read(ctx, s, section);
        // Label and value are joined only when both exist, for example the label plus " 2 of 3".
        string? points = p.PointsWord is null || p.Points is null ? null : p.PointsWord + " " + p.Points;
        string? level = p.LevelWord is null || p.Letter is null ? null : p.LevelWord + " " + p.Letter;
        // Spoken goals are only the goal texts, joined by spaces after the label; unlike Panel,
        // they carry no quest titles.
        string? goals = p.Goals.Count > 0 && p.GoalsWord is not null
            ? p.GoalsWord + ": " + string.Join(" ", p.Goals.Select(g => g.Item2))
            : null;
        return MenuView.Join(p.Date, p.Section, points, level, goals);
    }

    /// <summary>
    /// The window: the date and section, then the points, level and funds boxes
    /// and the goal rows, each with its label.
    /// </summary>
    internal static Panel Panel(MenuContext ctx, WalkStatusLayout s, string section)
    {
        Parts p = Read(ctx, s, section);
        // The date is split at its first ", " only, so "A, B, C" gives "A" and "B, C".
        string[] date = p.Date?.Split(", ", 2, StringSplitOptions.TrimEntries) ?? [];
        InfoBuffer? header = date.Length > 0
            ? InfoBuffers.Of(date[0], date.Length > 1 ? date[1] : null, p.Section) ?? new InfoBuffer(date[0], [])
            : p.Section is { Length: > 0 } ? new InfoBuffer(p.Section, []) : null;
        // A goal row gets its quest title in front only when the layout names quests and that
        // message resolves.
        return InfoBuffers.PanelOf("monastery", header,
            InfoBuffers.Of(p.PointsWord, p.Points),
            InfoBuffers.Of(p.LevelWord, p.Letter, p.Exp, p.ToNext),
            p.Money is { } bank ? InfoBuffers.Of(bank.Item1, bank.Item2) : null,
            InfoBuffers.Of(p.GoalsWord, p.Goals.Select(g => s.QuestNames is { } names && ctx.Msg(names.Plus(g.Item1)) is { } title ? title + ": " + g.Item2 : g.Item2).ToArray()));
    }

    private static Parts Read(MenuContext ctx, WalkStatusLayout s, string section)
    {
        string? points = null, pointsWord = null, level = null, exp = null, toNext = null, professor = null;
        if (ctx.Layout.Prep is PrepRule prepRule && Professor.Level(ctx, prepRule) is { } profRead)
        {
            if (UnitRecord.RankName(profRead.Level) is { } rank && ctx.Msg(prepRule.Word("professorLevel")) is { } levelWord)
            {
                professor = levelWord; level = rank;
            }
            UiWidget box = ctx.Widgets.FirstOrDefault(w => w.Class == s.PointsClass);
            // Points count only if the widget was found (non-zero address) and the value is 0 to
            // 99. With the byte at the professor's "explore" offset as the maximum, n = 2 and max
            // = 3 give "2 of 3".
            if (box.Address != 0 && ctx.I32(box.Address + s.PointsAt) is { } n && n >= 0 && n < 100
                && ctx.Msg(prepRule.Word("activityPoints")) is { } word)
                (pointsWord, points) = (word,
                    ctx.U8(profRead.Record + prepRule.Professor["explore"]) is { } max ? n.ToString(C) + " of " + max.ToString(C) : n.ToString(C));
            if (s.Exp is { } expKey && ctx.Msg(expKey) is { } expWord)
                exp = expWord + " " + profRead.Exp.ToString("N0", C);
            if (profRead.ToNext is { } left && s.ToNext is { } nextKey && ctx.Msg(nextKey) is { } nextWord)
                toNext = nextWord + " " + left.ToString("N0", C);
        }
        return new Parts(MonasteryDate.Words(ctx), section, pointsWord, points, professor, level, exp, toNext,
            MenuReader.Gold(ctx), ctx.Msg(s.Goals), Goals(ctx, s));
    }

    /// <summary>The goal rows of the quests in progress, ready to report or on offer.</summary>
    private static List<(int, string)> Goals(MenuContext ctx, WalkStatusLayout s)
    {
        var goals = new List<(int, string)>();
        // An empty list is returned when no class carries quest data or the status or text pointer
        // fails to resolve.
        if (ctx.Layout.Classes.FirstOrDefault(k => k.Quests is not null)?.Quests is not { } q
            || !q.Status.TryResolve(ctx.Mem, ctx.MainBase, out ulong status) || !q.Text.TryResolve(ctx.Mem, ctx.MainBase, out ulong text))
            return goals;
        var flags = new byte[s.Quests];
        if (!ctx.Mem.TryRead(status, flags)) return goals;
        // The table is optional, because only the offer case reads from it.
        ulong? table = q.Table.TryResolve(ctx.Mem, ctx.MainBase, out ulong t) ? t : null;
        for (int i = 0; i < flags.Length; i++)
        {
            // In progress is tested first, then to report. An offered quest counts only if its
            // table byte at i * stride + offset is non-zero. Any other flag skips the quest.
            int? column = flags[i] == s.InProgress ? s.GoalColumn
                : flags[i] == s.ToReport ? s.ReportColumn
                : s.Offer is (var active, var crest, var offset) && flags[i] == active && table is { } base0
                    && ctx.U8(base0 + (ulong)i * q.Stride + offset) is > 0 ? crest : null;
            if (column is not { } col) continue;
            string? goal = GameText.Clean(GameText.Msg(ctx.Mem, text, q.TextTable, i, col));
            if (!string.IsNullOrWhiteSpace(goal))     // a '.' on one already ends it
                goals.Add((i, goal.EndsWith('.') || goal.EndsWith('!') || goal.EndsWith('?') ? goal : goal + "."));
        }
        return goals;
    }

    /// <summary>
    /// The spoken row set and the window's boxes alike.
    /// </summary>
    private sealed record Parts(string? Date, string? Section,
        string? PointsWord, string? Points, string? LevelWord, string? Letter, string? Exp, string? ToNext,
        (string, string)? Money, string? GoalsWord, List<(int, string)> Goals);
}
