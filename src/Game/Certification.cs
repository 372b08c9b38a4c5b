/*
 * Reads the certification exam screen's data out of game memory and turns it into the text the
 * menu speaks. CertRule holds the layout for this, and Parse checks that the fields and message
 * words the readers use are present before the record is built. On and ScreenTitle identify the
 * screen by the message id on its title widget. Of reads one class's row of the exam table, and
 * ExamWords combines that row with the unit's skill ranks, the seal count from Held and the pass
 * chance from Odds. Most reads that fail give null, which drops that piece of the text or the
 * whole answer.
 */
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The certification exam: the skill rank tests of a class, the penalty for each
/// rank you come up short, and the seal item it needs.
/// </summary>
internal sealed record CertRule(
    Fields F,
    PointerChain Exams, PointerChain Bonus, PointerChain Convoy,
    IReadOnlyDictionary<string, MsgRef> Words)
{
    /// <summary>
    /// Parse indexes each of these names once, so whatever the Fields indexer does with a missing
    /// name happens at load time instead of while a screen is being read.
    /// </summary>
    private static readonly string[] FieldNames =
    [
        "titleWidget", "titleAt", "titleId", "goalsTitleId",
        "rowCounts", "examCount", "penalty", "seal",
        "ranks", "skills",
        "sealFrom", "sealMax", "bonusAt",
        "anyTier", "tierFrom", "tierTo",
        "convoySize", "convoyCount",
    ];
    /// <summary>
    /// Parse rejects a 'words' object that lacks any of these keys with a FormatException naming
    /// the key.
    /// </summary>
    private static readonly string[] WordNames =
        ["certifications", "classDescription", "examTests", "examTestsOne", "required", "odds", "letters", "plus", "orHigher"];

    internal MsgRef Word(string name) => Words[name];

    /// <summary>
    /// The caller supplies chain, msg and fields to turn JSON into typed values; 'where' is only a
    /// path prefix for error text, such as "{where}.words.plus".
    /// </summary>
    internal static CertRule Parse(JsonElement e, string where,
        Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        var f = fields(e, where);
        foreach (var n in FieldNames) _ = f[n];
        if (!e.TryGetProperty("words", out var ws) || ws.ValueKind != JsonValueKind.Object)
            throw new FormatException($"layout: {where} needs 'words'");
        // Every entry under 'words' is kept, including extra ones; only the WordNames are checked
        // for.
        var words = ws.EnumerateObject().ToDictionary(x => x.Name, x => msg(x.Value, $"{where}.words.{x.Name}"));
        foreach (var n in WordNames)
            if (!words.ContainsKey(n)) throw new FormatException($"layout: {where}.words needs '{n}'");
        return new CertRule(f, chain(e, "exams"), chain(e, "bonus"), chain(e, "convoy"), words);
    }
}

internal static class Certification
{
    /// <summary>
    /// Invariant culture keeps the held count and the percentage formatted the same under any host
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Whether the certification screen is open: its title widget shows the certification title.</summary>
    internal static bool On(MenuContext ctx, CertRule r)
    {
        // The first widget of the title class is used, and an Address of 0 is taken to mean there
        // is no such widget.
        var t = ctx.Widgets.FirstOrDefault(o => o.Class == r.F["titleWidget"]);
        return t.Address != 0 && ctx.I32(t.Address + r.F["titleAt"]) == r.F.Int("titleId");
    }

    /// <summary>The title of the screen, when it is the certification or the goals one.</summary>
    internal static string? ScreenTitle(MenuContext ctx, CertRule r)
    {
        var t = ctx.Widgets.FirstOrDefault(o => o.Class == r.F["titleWidget"]);
        if (t.Address == 0) return null;
        var id = ctx.I32(t.Address + r.F["titleAt"]);
        // Only the two known title ids are read out; any other screen using the same title widget
        // gives null.
        return id is not null && (id == r.F.Int("titleId") || id == r.F.Int("goalsTitleId"))
            ? ctx.Msg(new MsgRef(FE3HAccess.Game.Label.Normal, id.Value)) : null;
    }

    /// <summary>
    /// Tests holds only skills with a nonzero required rank, as (skill index, rank byte). Seal is
    /// an item id, or null when no seal is needed.
    /// </summary>
    internal sealed record Exam(IReadOnlyList<(int Skill, int Rank)> Tests, int? Seal, int Penalty);

    /// <summary>The exam for a class, off its row of the exam table.</summary>
    internal static Exam? Of(MenuContext ctx, CertRule r, int cls)
    {
        var f = r.F;
        if (cls < 0 || !r.Exams.TryResolve(ctx.Mem, ctx.MainBase, out var arr)
            || !ctx.Mem.TryReadPointer(arr + f["examCount"], out var tbl)) return null;
        // The table's element count sits 4 bytes into its header, and a class index at or past
        // that count falls back to row 0.
        if (ctx.I32(tbl + 4) is not { } n) return null;
        var i = cls < n ? cls : 0;
        // Rows are 24-byte entries starting 8 bytes into the array, with the row pointer 8 bytes
        // into each entry, so class 3 reads arr+8+72+8 = arr+88. A null or unreadable pointer
        // falls back to arr+16, which is entry 0's pointer.
        if (!ctx.Mem.TryReadPointer(arr + 8 + (ulong)i * 24 + 8, out var row) || row == 0)
            if (!ctx.Mem.TryReadPointer(arr + 16, out row) || row == 0) return null;
        var penalty = ctx.U8(row + f["penalty"]);
        var seal = ctx.U8(row + f["seal"]);
        var skills = ctx.Bytes(row + f["ranks"], f.Int("skills"));
        if (penalty is null || seal is null || skills is null) return null;
        // A byte's position in the ranks block is its skill index, so bytes {0,4,0,6} give the
        // tests (1,4) and (3,6).
        var tests = skills.Select((rank, skill) => (Skill: skill, Rank: (int)rank))
            .Where(t => t.Rank != 0).ToList();
        // Seal bytes above sealMax mean no seal; other values are offsets from the item id
        // sealFrom.
        int? s = seal.Value > f.Int("sealMax") ? null : f.Int("sealFrom") + seal.Value;
        return new Exam(tests, s, penalty.Value);
    }

    /// <summary>The chance, in percent, of passing the exam.</summary>
    internal static int? Odds(MenuContext ctx, BattleContext bc, CertRule r, ulong record, int cls, Exam exam)
    {
        var f = r.F;
        var cl = bc.Layout.Tables["classes"];
        var ranks = UnitRecord.SkillRanksAt(bc, record, f.Int("skills"));
        if (ranks is null || !cl.Chain.TryResolve(bc.Mem, bc.Main, out var tbl)) return null;
        // The class tier is read as a signed byte from row cls of the classes table.
        if (BattleReader.Read(bc.Mem, (ulong)((long)tbl + cls * (long)cl.Stride) + cl.Fields["tier"].Offset, FieldType.I8) is not { } tier)
            return null;
        // The bonus value b and the unit's byte h must both be readable, even in cases where the
        // tier check below would return 0.
        if (!r.Bonus.TryResolve(ctx.Mem, ctx.MainBase, out var bonus)
            || ctx.I32(bonus) is not { } b || ctx.U8(record + f["bonusAt"]) is not { } h) return null;
        // Classes whose tier is outside tierFrom..tierTo get a chance of 0.
        if (tier < f.Int("tierFrom") || tier > f.Int("tierTo")) return 0;
        // Each test's shortfall is how far the unit's rank is below the requirement, never
        // negative. A skill past the end of the unit's rank list counts its full required rank.
        var shortfalls = exam.Tests.Select(t => t.Skill < ranks.Count ? Math.Max(0, t.Rank - ranks[t.Skill]) : t.Rank).ToList();
        // The anyTier tier counts only the smallest shortfall, while other tiers add all of them.
        // For example, with shortfalls 2 and 1, penalty 10, b 20 and h 50, the sum gives 100-30+10
        // = 80 and anyTier gives 100-10+10 = 100.
        int total = shortfalls.Count == 0 ? 0 : tier == f.Int("anyTier") ? shortfalls.Min() : shortfalls.Sum();
        // The result is rounded half away from zero and then clamped to 0..100.
        return (int)Math.Clamp(Math.Round(100 - total * exam.Penalty + b * h / 100.0, MidpointRounding.AwayFromZero), 0, 100);
    }

    /// <summary>
    /// Builds one spoken test from the skill name, the rank letter and the "or higher" word. It
    /// returns null if the prep layout or a name lookup fails, and ExamWords then drops that test.
    /// </summary>
    private static string? Test(MenuContext ctx, BattleContext bc, CertRule r, (int Skill, int Rank) t, IReadOnlyList<int>? ranks)
    {
        var prep = ctx.Layout.Prep;
        if (prep is null) return null;
        var name = ctx.Msg(prep.Word("skillNames").Plus(t.Skill));
        if (name is null) return null;
        // The letter advances every two rank steps, and odd ranks add the plus word (or "+"): rank
        // 5 reads letter 2 with plus, and rank 4 reads letter 2 alone.
        var letter = ctx.Msg((r.Word("letters")).Plus(t.Rank / 2));
        if (letter is null) return null;
        var half = t.Rank % 2 == 1 ? letter + (ctx.Msg(r.Word("plus")) ?? "+") : letter;
        // A missing orHigher message interpolates as empty, and TrimEnd removes the trailing space
        // this would leave.
        var line = $"{name} {half} {ctx.Msg(r.Word("orHigher"))}".TrimEnd();
        // The unit's current rank is appended only when it falls short of the requirement.
        var have = ranks is not null && t.Skill < ranks.Count && ranks[t.Skill] < t.Rank
            ? UnitRecord.RankName(ranks[t.Skill]) : null;
        return have is null ? line : $"{line} (now {have})";
    }

    /// <summary>The exam, as the menu reads it out.</summary>
    internal static string? ExamWords(MenuContext ctx, BattleContext bc, CertRule r, ulong record, int cls)
    {
        var exam = Of(ctx, r, cls);
        if (exam is null) return null;
        var ranks = UnitRecord.SkillRanksAt(bc, record, r.F.Int("skills"));
        var cl = bc.Layout.Tables["classes"];
        // The "one of" wording is chosen only when there is more than one test and the class tier
        // is anyTier, which matches the min rule in Odds.
        bool any = exam.Tests.Count > 1 && cl.Chain.TryResolve(bc.Mem, bc.Main, out var cltbl)
            && BattleReader.Read(bc.Mem, (ulong)((long)cltbl + cls * (long)cl.Stride) + cl.Fields["tier"].Offset, FieldType.I8)
                is { } tr && tr == r.F.Int("anyTier");
        var tests = exam.Tests.Count == 0 ? null
            : $"{Label(ctx.Msg(r.Word(any ? "examTestsOne" : "examTests")))} " +
              string.Join(", ", exam.Tests.Select(t => Test(ctx, bc, r, t, ranks)).Where(s => s is not null));
        string? passWith = null;
        if (exam.Seal is { } sealId && ctx.Layout.ItemData?.Name(ctx, sealId) is { } sealName)
        {
            // The held count is added only when Held could read it.
            var count = Held(ctx, bc, r, record, sealId) is { } held ? string.Create(C, $", {held} held") : "";
            passWith = Label(ctx.Msg(r.Word("required"))) + " " + sealName + count;
        }
        var odds = Odds(ctx, bc, r, record, cls, exam) is { } o && ctx.Msg(r.Word("odds")) is { } odd
            ? string.Create(C, $"{odd} {o}%") : null;
        return MenuView.Join(tests, passWith, odds is null ? null : odds + ".");
    }

    /// <summary>
    /// Normalises a message into a label ending in one colon: "Required :" becomes "Required:",
    /// "Odds" becomes "Odds:", and null gives just ":".
    /// </summary>
    private static string? Label(string? s) => (s ?? "").Replace(" :", ":").TrimEnd(':').Trim() + ":";

    /// <summary>How many of one item the save is holding: your bags and the convoy.</summary>
    internal static int? Held(MenuContext ctx, BattleContext bc, CertRule r, ulong record, int item)
    {
        var f = r.F;
        var inv = bc.Layout.Inventory;
        int n = 0;
        for (int i = 0; i < inv.Slots; i++)
        {
            // Each bag slot that holds the item counts as one.
            if (ctx.U16(record + inv.Offset + (ulong)i * inv.Stride) is { } id && id == item) n++;
        }
        // An unreadable convoy makes the whole count null, even when bag slots matched.
        if (!r.Convoy.TryResolve(ctx.Mem, ctx.MainBase, out var arr)
            || ctx.Bytes(arr, f.Int("convoySize") * 4) is not { } bytes) return null;
        for (int i = 0; i < f.Int("convoySize"); i++)
        {
            // Convoy entries are 4 bytes long: a little-endian 16-bit id, where 0xFFFF marks an
            // empty entry, and a count byte at offset convoyCount.
            int id = bytes[i * 4] | bytes[i * 4 + 1] << 8;
            if (id != 0xFFFF && id == item) n += bytes[i * 4 + f.Int("convoyCount")];
        }
        return Math.Min(n, 99);
    }
}
