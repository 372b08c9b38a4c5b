namespace FE3HAccess.Game;

using System.Globalization;
using System.Text;

/// <summary>
/// The notes screen's text for one person: working history, credentials or
/// interests and tastes, outlook and close allies, each under its heading.
/// </summary>
internal static class NotesText
{
    /// <summary>
    /// One section of the notes. With LineHeading set it reads as "Heading: item, item"; without
    /// it, the heading and items join as separate lines.
    /// </summary>
    private sealed record Section(string? Heading, IReadOnlyList<string> Items,
        string Separator, bool LineHeading = true);

    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    private const char Bullet = '•';

    /// <summary>The whole notes text, or null when this person keeps no notes.</summary>
    internal static string? Body(MenuContext ctx, PrepRule p, int person) =>
        Sections(ctx, p, person) is { } list
            ? MenuView.Join(list.Select(s => s.LineHeading
                ? s.Heading is null ? null : s.Heading + ": " + string.Join(s.Separator, s.Items)
                : MenuView.Join(s.Items.ToArray())).ToArray())
            : null;

    /// <summary>One buffer per section, for reading the notes a line at a time.</summary>
    internal static IReadOnlyList<InfoBuffer> Buffers(MenuContext ctx, PrepRule p, int person) =>
        (Sections(ctx, p, person) ?? new List<Section>())
            .Select(s => InfoBuffers.Of(s.Heading, s.Items.ToArray()))
            .Where(b => b != null).Select(b => b!).ToList();

    /// <summary>
    /// Null only when the person keeps no notes. A person with notes but no readable entries gives
    /// an empty list, which Body passes to MenuView.Join.
    /// </summary>
    private static List<Section>? Sections(MenuContext ctx, PrepRule p, int person)
    {
        if (Index(p, person) is not int index) return null;

        var list = new List<Section>();
        void S(string label, IReadOnlyList<string> items, string separator, bool lineHeading = true)
        {
            // Empty sections are dropped here, so a topic with no entries never shows a bare
            // heading. A heading whose word is missing from the layout stays null.
            if (items.Count > 0) list.Add(new Section(Word(label), items, separator, lineHeading));
        }
        string? Word(string name) => p.Words.ContainsKey(name)
            ? ctx.Msg(p.Word(name)) : null;

        // Working history, each with its date.
        S("history", History(ctx, p, index), " ");

        // The first two persons show credentials instead of tastes.
        if (person is 0 or 1)
            S("credentials", Credentials(ctx, p), ". ", lineHeading: false);
        // Interests, likes and dislikes, each line under its own heading.
        else
            foreach (var name in new[] { "interests", "likes", "dislikes" })
                S(name, Items(ctx, ctx.RawMsg(p.Notes[name].Plus(index))), ", ");

        // Their outlook, shown only before part two.
        if (ctx.Layout.Abilities is { } ab
            && ab.Chapter.TryResolve(ctx.Mem, ctx.MainBase, out var ch)
            && ctx.U8(ch) is byte chapter && chapter < p.PartTwoFrom
            && Clean(ctx, ctx.RawMsg(p.Notes["status"].Plus(index))) is { Length: > 0 } status)
            S("status", new[] { status }, ", ");

        // Close allies, as picked on the prep screen.
        S("closeAllies", Allies(ctx, p), ", ");

        // Sections follow a fixed order: history, then credentials or tastes, then status, then
        // allies.
        return list;
    }

    /// <summary>The names of the persons picked as close allies.</summary>
    private static List<string> Allies(MenuContext ctx, PrepRule p)
    {
        var list = new List<string>();
        // When there are no ally rules, or the widget isn't found or sits at address 0, the list
        // is empty and the allies section is left out.
        if (p.Allies is not { } a || ctx.Widgets.FirstOrDefault(o => o.Class == a["widget"]) is not { Address: not 0 } w)
            return list;
        // Person ids are 4-byte slots from the "persons" offset. Slot 2 is read at that offset
        // plus 8.
        for (int i = 0; i < a.Int("count"); i++)
            if (ctx.I32(w.Address + a["persons"] + (ulong)i * 4) is int id and >= 0 && ctx.PersonName(id) is { } n)
                list.Add(n);
        return list;
    }

    /// <summary>
    /// The person's notes index, or null when no notes are kept for them.
    /// Persons below the notes count use their own number; others are looked
    /// up in the notes index table.
    /// </summary>
    private static int? Index(PrepRule p, int person) =>
        person >= 0 && person < p.NotesPersons ? person
        : p.NotesIndex.TryGetValue(person, out var i) ? i : null;

    /// <summary>
    /// Puts the name of person 0 in place of the "\S0" code, then strips the
    /// remaining text codes.
    /// </summary>
    private static string? Clean(MenuContext ctx, string? raw) =>
        raw is null ? null : GameText.Clean(raw.Replace("\x1bS0", ctx.PersonName(0) ?? ""));

    /// <summary>
    /// One item per line, with text codes stripped and lines that end up blank dropped. Null raw
    /// text gives an empty list.
    /// </summary>
    private static List<string> Split(MenuContext ctx, string? raw) =>
        Lines(ctx, raw).Where(l => l.Length > 0).ToList();

    // Every line, text codes stripped and trimmed, blank ones kept.
    private static IEnumerable<string> Lines(MenuContext ctx, string? raw) =>
        (raw ?? "").Split('\n').Select(l => Clean(ctx, l)?.Trim() ?? "");

    private static List<string> History(MenuContext ctx, PrepRule p, int i)
    {
        // Blank history lines are dropped only after pairing with years, and years keep their
        // blank lines, so each year pairs by position with the text on its own line.
        var texts = Lines(ctx, ctx.RawMsg(p.Notes["history"].Plus(i))).ToList();
        var years = (ctx.RawMsg(p.Notes["years"].Plus(i)) ?? "").Split('\n').Select(y => y.Trim()).ToList();
        var list = new List<string>();
        for (int c = 0; c < texts.Count; c++)
        {
            if (texts[c].Length == 0) continue;
            // A year made only of '?' reads as "unknown year". A blank or missing year leaves the
            // entry without one. For example, "1180" with "Joined" gives "1180, Joined.".
            string? year = c < years.Count && years[c].Length > 0
                ? years[c].All(ch => ch == '?') ? "unknown year" : years[c] : null;
            var line = year is null ? texts[c] : year + ", " + texts[c];
            // Every entry ends with exactly one added full stop, so none doubles up.
            list.Add(line.EndsWith('.') ? line : line + ".");
        }
        return list;
    }

    /// <summary>
    /// One topic is several entries, each marked with a bullet, so each
    /// becomes an item of its own. Lines without a bullet join the entry
    /// before them.
    /// </summary>
    private static List<string> Items(MenuContext ctx, string? raw)
    {
        var list = new List<string>();
        StringBuilder? line = null;
        foreach (var part in Split(ctx, raw))
        {
            // Split never yields empty strings, so part[0] is always there.
            bool mark = part[0] == Bullet;
            var text = mark ? part.TrimStart(Bullet).Trim() : part;
            // A line holding only a bullet starts no entry and doesn't close the one before it.
            if (text.Length == 0) continue;
            // A first line without a bullet still opens an entry, so text before any bullet is
            // kept.
            if (mark || line is null) { if (line is not null) list.Add(line.ToString()); line = new(text); }
            else line.Append(' ').Append(text);
        }
        // Flushes the last entry, which no later bullet closes.
        if (line is not null) list.Add(line.ToString());
        return list;
    }

    /// <summary>
    /// The professor's credentials: level, activity points, adjutants and
    /// allowance, each left out when its words or values can't be read.
    /// </summary>
    private static List<string> Credentials(MenuContext ctx, PrepRule p)
    {
        // No professor in this mission, or a rank nothing names.
        if (Professor.Level(ctx, p) is not { } pro || UnitRecord.RankName(pro.Level) is not { } rank)
            return new();
        // Byte offsets into the professor's record.
        var d = p.Professor;
        string? W(string name) => ctx.Msg(p.Word(name));
        // Uses invariant formatting so numbers never take locale digit grouping. When ToNext is
        // null, the "to next" part is left out.
        string? level = W("professorLevel") is { } lv ? (pro.ToNext is int left ? string.Create(C, $"{lv} {rank}, {left} to next") : $"{lv} {rank}") : null;
        // All four words and all three counters must read, or the whole activity line is left out.
        string? activity = W("activityPoints") is { } a && W("explore") is { } ex && W("lesson") is { } le && W("battle") is { } ba
            && ctx.U8(pro.Record + d["explore"]) is byte xe && ctx.U8(pro.Record + d["lesson"]) is byte xl && ctx.U8(pro.Record + d["battle"]) is byte xb
            ? string.Create(C, $"{a}: {ex} {xe}, {le} {xl}, {ba} {xb}") : null;
        string? adjutants = W("adjutants") is { } u && Professor.Adjutants(ctx, p) is int n ? string.Create(C, $"{u} {n}") : null;
        string? budget = W("allowance") is { } al && W("gold") is { } g && ctx.U16(pro.Record + d["allowance"]) is ushort wage
            ? string.Create(C, $"{al} {wage}{g}") : null;
        // Lines that couldn't be read are dropped. The order stays level, activity, adjutants,
        // allowance.
        return new[] { level, activity, adjutants, budget }.Where(x => x != null).Select(x => x!).ToList();
    }
}
