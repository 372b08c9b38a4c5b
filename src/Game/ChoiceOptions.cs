/*
 * Works out the text of a dialogue choice menu. View reads the list widget's cursor and item
 * count, then takes option strings from the widget's own text pointers when the class layout
 * defines them. Otherwise it matches the recent dialogue log against the scene's text block to
 * find them. Scene keeps a static cache of the last block's lines, keyed by arena address and
 * leading bytes, so an unchanged scene is not reparsed.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;
internal static class ChoiceOptions
{
    internal const int LogLookback = 12;
    private static ulong _cachedArena;
    private static byte[]? _cachedHead;
    private static IReadOnlyList<string>? _cachedLines;
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        var list = ctx.ListState(w.Address);
        if (list == null) return null;
        (int cursor, var indices) = list.Value;
        if (indices.Count == 0 || cursor < 0 || cursor >= indices.Count) return null;
        var log = ctx.Dialogue == null ? null : DialogueLog.Recent(ctx.Mem, ctx.MainBase, ctx.Dialogue, LogLookback);
        // A last log entry without a speaker yields no view, the same condition under which Find
        // gives up.
        if (log is { Count: > 0 } && log[^1].Speaker == null) return null;
        var (options, source) = Texts(ctx, w, c, indices.Count) is { } texts ? ((IReadOnlyList<string>, string))(texts, "texts") : Find(ctx, indices.Count, log);
        // Without option texts the cursor is still read out, e.g. cursor 1 of 3 gives "Option 2 of
        // 3", and Place stays null.
        var body = options != null ? options[cursor] : $"Option {cursor + 1} of {indices.Count}";
        return new MenuView($"choice:{w.Address:X}:{indices.Count}", c.Speech, body) { Source = source, Place = options != null ? (cursor, indices.Count) : default((int, int)?) };
    }

    private static IReadOnlyList<string>? Texts(MenuContext ctx, UiWidget w, WidgetClass c, int n)
    {
        var f = c.Fields;
        // Counts above optionMax are refused; option pointers sit 8 bytes apart, and any zero
        // pointer or blank text discards the whole list.
        if (!f.Has("optionTexts") || n > f.Int("optionMax")) return null;
        var result = new List<string>();
        for (int i = 0; i < n; i++)
        {
            if (!ctx.Mem.TryReadPointer(w.Address + f["optionTexts"] + (ulong)i * 8UL, out var p) || p == 0) return null;
            var text = GameText.Clean(ctx.Mem.TryReadCString(p, 1024, TextEncoding.Utf8));
            if (string.IsNullOrWhiteSpace(text)) return null;
            result.Add(text);
        }
        return result;
    }
    private static IReadOnlyList<string>? Scene(MenuContext ctx, ulong arena)
    {
        var head = new byte[ctx.Layout.SceneTextScan];
        if (!ctx.Mem.TryRead(arena, head)) return null;
        // Reparse only when the arena moved or its first SceneTextScan bytes changed.
        if (arena == _cachedArena && _cachedHead != null && head.AsSpan().SequenceEqual(_cachedHead)) return _cachedLines;
        var lines = GameText.SceneLines(ctx.Mem, arena, ctx.Layout.SceneTextScan);
        (_cachedArena, _cachedHead, _cachedLines) = (arena, head, lines);
        return lines;
    }
    internal static IReadOnlyList<string>? Options(MenuContext ctx, int n) => Find(ctx, n, ctx.Dialogue == null ? null : DialogueLog.Recent(ctx.Mem, ctx.MainBase, ctx.Dialogue, LogLookback)).Options;
    private static (IReadOnlyList<string>? Options, string Source) Find(MenuContext ctx, int n, List<DialogueLog.Entry>? log)
    {
        if (log == null || n < 1 || !ctx.Layout.SceneText.TryResolve(ctx.Mem, ctx.MainBase, out var arena) ||
            Scene(ctx, arena) is not { } block || log.Count == 0 || log[^1].Speaker == null || log[^1].Text is not { } current) return (null, "none");
        var lines = block.Select(GameText.Clean).ToList();
        // Prefer the log's line index while it still matches the block; otherwise use the last
        // block line equal to the current text.
        int dialog = log[^1].Line is { } rendered && rendered < block.Count && GameText.LineMatches(block[rendered], current)
            ? rendered : lines.LastIndexOf(current);
        if (dialog < 0) return (null, "none");
        var answers = new HashSet<int>();
        int turn = log.Count - 1;
        // Walking back in pairs, each speaker-less entry just before a repeat of the current line
        // counts as an answer already given, if it appears earlier in the block.
        while (turn >= 1 && log[turn].Text == current && log[turn].Speaker != null && log[turn - 1].Speaker == null && log[turn - 1].Text is { } previous && lines.LastIndexOf(previous) is >= 0 and var found && found < dialog)
        {
            answers.Add(found);
            turn -= 2;
        }
        if (answers.Count > 0)
        {
            int start = turn >= 0 && log[turn].Text is { } before && lines.LastIndexOf(before) is >= 0 and var bs && bs < answers.Min() ? bs + 1 : answers.Min();
            var repeated = new List<string>();
            for (int i = start; i < dialog; i++) if (!answers.Contains(i) && lines[i] is { } choice) repeated.Add(choice);
            if (repeated.Count == n) return (repeated, "repeat");
        }
        var options = new List<string>();
        // Otherwise the n lines right after the prompt are the options; a line that cleans to null
        // aborts.
        for (int i = dialog + 1; i < lines.Count && options.Count < n; i++)
        {
            if (lines[i] is not { } option) return (null, "none");
            options.Add(option);
        }
        return options.Count == n ? (options, "new") : (null, "none");
    }
}
