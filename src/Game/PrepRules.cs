/*
 * Turns the preparation-menu section of a JSON layout into a PrepRule and reads the player's
 * Professor rank from game memory with it. Parse takes the chain, message and field readers as
 * delegates, reads the required and optional sections, and then looks up every fixed key list so
 * that a missing entry stops parsing at once. Professor.Level resolves two pointer chains from the
 * parsed rule and walks the level table. Professor.Adjutants builds on Level's result, so both
 * need a rule that Parse has returned.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Layout of the preparation menus: the unit grid, the Professor menu and
/// the Professor's notes, with the optional Reclass Certification, store-all,
/// close-allies and certification pieces. Every required entry is checked
/// when the layout is parsed.
/// </summary>
internal sealed record PrepRule
{
    /// <summary>
    /// Keys looked up on Grid at the end of Parse; the other fixed lists are used the same way for
    /// their sections.
    /// </summary>
    private static readonly string[] GridFields = ["mode", "unitsMode", "adjutantMode", "page", "magicPage", "chooser"];
    /// <summary>
    /// Only these words are required; Words may hold more, and any of them can be fetched through
    /// Word.
    /// </summary>
    private static readonly string[] WordNames =
    [
        "deploying", "adjutantsSet", "selectAdjutant", "history", "interests",
        "likes", "dislikes", "status", "professorLevel",
        "activityPoints", "explore", "lesson", "battle", "adjutants",
        "allowance", "gold",
        // The Reclass Certification screen.
        "reclass", "tiers", "currentClass", "basicInfo", "unitExp",
        "skillBonus", "statChanges", "classAbilities", "none", "total",
        "classDescriptions", "skillNames", "special", "closeAllies",
    ];
    private static readonly string[] ReclassFields = ["unitList", "tierPanel", "classList", "pagePanel", "page", "selected", "selectedBits", "tierPerson", "certified", "tierStart", "tierUnique", "tierSpecial", "skillCount", "previewUnit", "previewRecord"];
    private static readonly string[] ProfessorFields = ["count", "entryStride", "entryRecord", "threshold", "allowance", "lesson", "battle", "adjutants", "explore", "adjutantCap"];
    private static readonly string[] NoteTexts = ["years", "history", "status", "interests", "likes", "dislikes"];

    internal required Fields Grid { get; init; }
    /// <summary>
    /// Holds only the array-valued members of "words"; other value kinds are dropped without an
    /// error, so a required word given as a string fails later in Word.
    /// </summary>
    internal required IReadOnlyDictionary<string, MsgRef> Words { get; init; }
    internal required PointerChain ProfessorExp { get; init; }
    internal required PointerChain ProfessorLevels { get; init; }
    internal required Fields Professor { get; init; }
    internal required IReadOnlyDictionary<string, MsgRef> Notes { get; init; }
    internal required int NotesPersons { get; init; }
    /// <summary>
    /// Keys are person numbers taken from the property names of notes.dlc, and values are the
    /// numbers stored there.
    /// </summary>
    internal required IReadOnlyDictionary<int, int> NotesIndex { get; init; }
    internal required int PartTwoFrom { get; init; }
    internal Fields? Reclass { get; init; }
    internal Fields? StoreAll { get; init; }
    internal Fields? Allies { get; init; }
    internal CertRule? Cert { get; init; }

    /// <summary>
    /// Unlike a plain dictionary lookup, a missing name raises FormatException with its layout
    /// path, which lets Parse use this as its check for the required words.
    /// </summary>
    internal MsgRef Word(string name) => Words.TryGetValue(name, out var msg) ? msg
        : throw new FormatException($"layout: menus.prep.words needs '{name}'");

    internal static PrepRule Parse(System.Text.Json.JsonElement p,
        Func<System.Text.Json.JsonElement, string, PointerChain> chain,
        Func<System.Text.Json.JsonElement, string, MsgRef> msg,
        Func<System.Text.Json.JsonElement, string, Fields> fields)
    {
        // Fails when the property is absent or is not a JSON object, for example an array, and
        // names the parent path in the message.
        System.Text.Json.JsonElement Obj(System.Text.Json.JsonElement o, string name, string at)
            => o.TryGetProperty(name, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Object
                ? e : throw new FormatException($"layout: {at} needs '{name}'");
        var professor = Obj(p, "professor", "menus.prep");
        var notes = Obj(p, "notes", "menus.prep");
        // Read once and reused for both persons and partTwoFrom, which come from the same notes
        // object.
        var notesFields = fields(notes, "menus.prep.notes");
        var rule = new PrepRule
        {
            Grid = fields(Obj(p, "grid", "menus.prep"), "menus.prep.grid"),
            Words = Obj(p, "words", "menus.prep").EnumerateObject()
                .Where(x => x.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                .ToDictionary(x => x.Name, x => msg(x.Value, "menus.prep.words." + x.Name)),
            ProfessorExp = chain(professor, "exp"),
            ProfessorLevels = chain(professor, "levels"),
            Professor = fields(professor, "menus.prep.professor"),
            Notes = notes.EnumerateObject()
                .Where(x => x.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                .ToDictionary(x => x.Name, x => msg(x.Value, "menus.prep.notes." + x.Name)),
            NotesPersons = notesFields.Int("persons"),
            NotesIndex = Obj(notes, "dlc", "menus.prep.notes").EnumerateObject().ToDictionary(
                x => int.TryParse(x.Name, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var person) ? person
                    : throw new FormatException("layout: menus.prep.notes.dlc keys must be person numbers"),
                x => x.Value.TryGetInt32(out var n) ? n
                    : throw new FormatException($"layout: menus.prep.notes.dlc.{x.Name} must be a number")),
            PartTwoFrom = notesFields.Int("partTwoFrom"),
            Reclass = p.TryGetProperty("reclass", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.Object
                ? fields(r, "menus.prep.reclass") : null,
            StoreAll = p.TryGetProperty("storeAll", out var sa) && sa.ValueKind == System.Text.Json.JsonValueKind.Object
                ? fields(sa, "menus.prep.storeAll") : null,
            Allies = notes.TryGetProperty("allies", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Object
                ? fields(a, "menus.prep.notes.allies") : null,
            Cert = p.TryGetProperty("certification", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Object
                ? CertRule.Parse(c, "menus.prep.certification", chain, msg, fields) : null,
        };
        // The indexer reads are discarded; they exist so that a missing key is caught while
        // parsing rather than when a screen first reads it.
        if (rule.Allies is { } allies)
            foreach (var key in new[] { "widget", "persons", "count" })
                _ = allies[key];
        if (rule.StoreAll is { } store)
            foreach (var key in new[] { "menu", "menuIds", "storeAllId", "grid", "columns" })
                _ = store[key];
        if (rule.Reclass is { } reclass)
            foreach (var key in ReclassFields) _ = reclass[key];
        foreach (var key in GridFields) _ = rule.Grid[key];
        foreach (var key in WordNames) rule.Word(key);
        foreach (var key in ProfessorFields) _ = rule.Professor[key];
        // Notes has no indexer, so presence is tested directly.
        foreach (var key in NoteTexts)
            if (!rule.Notes.ContainsKey(key))
                throw new FormatException($"layout: menus.prep.notes needs '{key}'");
        return rule;
    }
}

/// <summary>
/// The Professor rank the player holds — per save, so resolved from the PC
/// block rather than from the game's code.
/// </summary>
internal readonly record struct ProfessorLevel(int Level, int Exp, int? ToNext, ulong Record);

/// <summary>
/// Reads the Professor rank from the game's memory using the offsets held in PrepRule.Professor.
/// </summary>
internal static class Professor
{
    /// <summary>
    /// The rank from the PC activity block: walk the level table's pointer
    /// table and take the last level whose .exp threshold the stored count
    /// has reached.
    /// </summary>
    internal static ProfessorLevel? Level(MenuContext ctx, PrepRule p)
    {
        var f = p.Professor;
        // Any pointer or read that fails returns null rather than a partial rank.
        if (!p.ProfessorExp.TryResolve(ctx.Mem, ctx.MainBase, out var pc)
            || ctx.U16(pc) is not { } exp
            || !p.ProfessorLevels.TryResolve(ctx.Mem, ctx.MainBase, out var table))
            return null;
        var entries = new List<(ulong Record, int Threshold)>();
        // Every entry must resolve; a single unreadable record or threshold abandons the whole
        // lookup.
        for (var i = 0; i < f.Int("count"); i++)
        {
            if (!ctx.Mem.TryReadPointer(table + (ulong)i * f["entryStride"] + f["entryRecord"], out var record)
                || ctx.U16(record + f["threshold"]) is not { } threshold)
                return null;
            entries.Add((record, threshold));
        }
        // Takes the last entry whose threshold is at or below exp. With thresholds [0, 100, 250]
        // and exp 120, index 1 is chosen and ToNext is 250 − 120 = 130. At the final entry ToNext
        // is null. If exp is below every threshold, the result is null.
        var index = entries.FindLastIndex(e => e.Threshold <= exp);
        return index < 0 ? null
            : new ProfessorLevel(index, exp,
                index + 1 < entries.Count ? entries[index + 1].Threshold - exp : null,
                entries[index].Record);
    }

    /// <summary>
    /// Reserve cap: the level's adjutants byte, capped at the layout's
    /// adjutantCap.
    /// </summary>
    internal static int? Adjutants(MenuContext ctx, PrepRule p)
        => Level(ctx, p) is { } level
            && ctx.U8(level.Record + p.Professor["adjutants"]) is { } raw
                ? Math.Min(raw, p.Professor.Int("adjutantCap"))
                : null;
}
