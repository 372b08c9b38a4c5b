namespace FE3HAccess.Game;

/// <summary>A titled buffer of detail items: one heading and the items beneath it, which a screen reader
/// player hears one by one while walking down from the heading.</summary>
internal sealed record InfoBuffer(string Heading, IReadOnlyList<string> Items);

/// <summary>A pane's informative buffers in top-to-bottom order, under a key that tells one pane from
/// another.</summary>
internal sealed record Panel(string Key, IReadOnlyList<InfoBuffer> Buffers);

/// <summary>What one rung answers with: its text, or <see cref="Edge"/> at either end of the ladder.</summary>
internal readonly record struct BufferAnswer(string Text, bool Edge)
{
    /// <summary>
    /// Edge answers carry no text, so the caller must check Edge before speaking Text.
    /// </summary>
    internal static BufferAnswer AtEdge => new(null, true);
}

/// <summary>Makes informative content into buffers with a heading and items. Blank items are dropped and
/// the rest trimmed and capitalised; a buffer without a heading or without items is <c>null</c>, and a
/// panel without any buffer is <c>null</c>.</summary>
internal static class InfoBuffers
{
    internal static InfoBuffer Of(string heading, params string[] items)
    {
        // Blank items are dropped before the emptiness check, so a heading whose items are all
        // blank gives a null buffer rather than an empty one.
        var kept = items.Where(i => !string.IsNullOrWhiteSpace(i))
                        .Select(i => Capital(i.Trim())).ToList();

        return string.IsNullOrWhiteSpace(heading) || kept.Count == 0
             ? null
             : new InfoBuffer(heading.Trim(), kept);
    }

    /// <summary>
    /// Only the first character changes: "fire damage" becomes "Fire damage", while "12 uses" and
    /// "HP" stay as they are.
    /// </summary>
    private static string Capital(string s) =>
        s.Length > 0 && char.IsLower(s[0]) ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    /// <summary>A "Label: a, b, c" line as a buffer: the label the heading, the separated parts the items.
    /// Null when the line isn't that shape — no colon, or nothing after it.</summary>
    internal static InfoBuffer Labeled(string text, string separator = ", ") =>
        text?.IndexOf(": ", StringComparison.Ordinal) is > 0 and var split
            ? Of(text[..split], text[(split + 2)..]
                 .Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            : null;

    /// <summary>A paragraph as a buffer of sentences: the text's first sentence the heading, each later one
    /// an item. Null without more than one sentence.</summary>
    internal static InfoBuffer Sentences(string text)
    {
        // Splitting on ". " leaves the final period on the last part. Only the items are trimmed
        // of it. For example, "Heals allies. Range 2." gives heading "Heals allies" and item
        // "Range 2".
        var parts = text?.Split(". ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts is { Length: > 1 }
            ? Of(parts[0], parts[1..].Select(p => p.TrimEnd('.')).ToArray())
            : null;
    }

    /// <summary>The comma-joined list a readout line carries; a blank line is empty.</summary>
    internal static IEnumerable<string> Split(string list) =>
        string.IsNullOrWhiteSpace(list)
            ? Enumerable.Empty<string>()
            : list.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>A menu row as a one-buffer panel: the row's first part the heading, its other parts the
    /// first items, then its detail sentence by sentence. A sentence whose parts are all short or carry a
    /// figure is split into those parts; any other sentence stays whole.</summary>
    internal static Panel FromRow(MenuView v)
    {
        var item = v?.Item;
        if (item == null)
            return null;

        // The row's first part is the heading. A row of blank parts has no heading, so there is no
        // panel.
        var parts = item.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return null;

        var items = new List<string>(parts.Skip(1));
        foreach (var sentence in (v.Detail ?? "").Split(". ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = sentence.TrimEnd('.').Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A piece counts if it holds a digit or has at most two words. For example, "Might 5,
            // Hit 80" becomes two items, while "Deals extra damage to cavalry" stays one item.
            if (pieces.All(p => p.Any(char.IsDigit) || p.Split(' ').Length <= 2))
                items.AddRange(pieces);
            else
                items.Add(sentence.EndsWith('.') ? sentence : sentence + ".");
        }

        // The key carries the row's position and place, so moving to another row gives a new key
        // and the cursor starts over. A row with a single part and no detail has no items, so the
        // result is null.
        return PanelOf($"row:{v.Key}:{v.Position}:{v.Place}", Of(parts[0], items.ToArray()));
    }

    /// <summary>The panel with one more item at the end of its last buffer; unchanged when there is no
    /// buffer or the item is blank.</summary>
    internal static Panel WithItem(Panel panel, string item)
    {
        if (panel == null || panel.Buffers.Count == 0 || string.IsNullOrWhiteSpace(item))
            return panel;

        // Only the last buffer is rebuilt. The panel keeps its Key, so a cursor on it stays where
        // it was.
        var last = panel.Buffers[panel.Buffers.Count - 1];
        return panel with
        {
            Buffers = panel.Buffers.Take(panel.Buffers.Count - 1)
                                   .Append(last with { Items = last.Items.Append(item.Trim()).ToList() })
                                   .ToList()
        };
    }

    /// <summary>A panel of the buffers that are there; <c>null</c> when none is.</summary>
    internal static Panel PanelOf(string key, params InfoBuffer[] buffers)
    {
        var kept = buffers.Where(b => b != null).ToList();
        return kept.Count == 0 ? null : new Panel(key, kept);
    }
}
