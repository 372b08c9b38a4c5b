/*
 * Turns the options screen's part of the layout JSON into an OptionsRule: screen-level offsets,
 * message references, a state pointer chain, and one OptionRow per entry of "rows". Parse is
 * handed delegates that read pointer chains, messages and field offsets, and passes each a dotted
 * path such as "menus.options.rows[2]" for its error text. A missing required property or a
 * malformed list throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// One row off the options screen: its name, its help lines, and optionally the byte holding its value, the words
/// for that value and its maximum.
internal sealed record OptionRow(MsgRef Name, IReadOnlyList<(MsgRef Help, MsgRef Value)> Helps, ulong? Byte, MsgRef? Words, int? Max)
{
    /// <summary>
    /// Taken from the row's "count" field only when the row has "words"; otherwise 0.
    /// </summary>
    internal int WordCount { get; init; }
}

/// The options screen's knowledge: its tab bar's offsets, its texts, where its state is read from, and its rows.
internal sealed record OptionsRule(ulong TabBar, ulong Tab, ulong Enabled, MsgRef Title, MsgRef TabNames,
    MsgRef Unavailable, PointerChain State, IReadOnlyList<OptionRow> Rows)
{
    /// <summary>
    /// Read from the screen's "tabCount" field.
    /// </summary>
    internal int TabCount { get; init; }

    internal static OptionsRule Parse(JsonElement e, Func<JsonElement, string, PointerChain> chain,
        Func<JsonElement, string, MsgRef> msg, Func<JsonElement, string, Fields> fields)
    {
        const string at = "menus.options";
        var offsets = fields(e, at);
        var rows = Req(e, "rows", at);
        if (rows.ValueKind != JsonValueKind.Array) throw new FormatException("layout: menus.options.rows must be a list");
        return new OptionsRule(offsets["tabBar"], offsets["tab"], offsets["enabled"],
            msg(Req(e, "title", at), $"{at}.title"), msg(Req(e, "tabNames", at), $"{at}.tabNames"),
            msg(Req(e, "unavailable", at), $"{at}.unavailable"), chain(e, "state"),
            rows.EnumerateArray().Select((r, i) =>
            {
                string rat = $"{at}.rows[{i}]";
                var f = fields(r, rat);
                // An absent "help" gives an empty list; a present one must be a list of
                // two-integer lists, so [[5, 6]] becomes (MsgRef(1, 5), MsgRef(1, 6)).
                var help = r.TryGetProperty("help", out var h)
                    ? h.ValueKind != JsonValueKind.Array || !h.EnumerateArray().All(p => p.ValueKind == JsonValueKind.Array
                            && p.GetArrayLength() == 2 && p.EnumerateArray().All(x => x.TryGetInt32(out _)))
                        ? throw new FormatException($"layout: {rat}.help must be [help, value] pairs")
                        : h.EnumerateArray().Select(p => (new MsgRef(1, p[0].GetInt32()), new MsgRef(1, p[1].GetInt32()))).ToArray()
                    : Array.Empty<(MsgRef, MsgRef)>();
                var words = r.TryGetProperty("words", out var w) ? msg(w, $"{rat}.words") : (MsgRef?)null;
                // Byte and Max are null when the row's fields lack "byte" or "max".
                return new OptionRow(msg(Req(r, "name", rat), $"{rat}.name"), help, f.Has("byte") ? f["byte"] : null,
                    words, f.Has("max") ? f.Int("max") : null) { WordCount = words is null ? 0 : f.Int("count") };
            }).ToArray()) { TabCount = offsets.Int("tabCount") };
    }

    /// <summary>
    /// Returns the named property or throws, e.g. "layout: menus.options needs 'title'".
    /// </summary>
    internal static JsonElement Req(JsonElement o, string name, string at)
        => o.TryGetProperty(name, out var value) ? value : throw new FormatException($"layout: {at} needs '{name}'");
}
