/*
 * Builds the spoken line and the panel text for the quest under a list cursor. View and Panel both
 * read the cursor index and id list from the widget's list state and pass the quest id at the
 * cursor to Parts. Parts reads that quest's fixed-size record from the game table to build the
 * requester, reward and description text, and any of these may be missing. The status table holds
 * one byte per quest, and View and Panel map the quest's byte to a status word when the rule has
 * one.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>Quest Board list and selected-quest info. The title carries the completed count too.</summary>
internal static class QuestList
{
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>Null for an unchosen list or a cursor outside the list.</summary>
    internal static MenuView? View(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        // Returns null for a negative cursor, a missing id list, or a cursor at or past the list's
        // end, so ids[cur] below is always in range.
        if (c.Quests is not { } r || ctx.ListState(w.Address) is not (>= 0 and var cur, { } ids) || cur >= ids.Count)
            return null;

        var q = ids[cur];
        var p = Parts(ctx, c, q);
        if (p is null) return null;
        // Quest q's status byte is at s + q. If any step fails, status stays null and the line is
        // just the quest name.
        var status = r.Status.TryResolve(ctx.Mem, ctx.MainBase, out var s) &&
                     ctx.U8(s + (uint)q) is { } b &&
                     r.StatusWords.TryGetValue(b, out var word)
            ? word : null;

        var help = c.Help == HelpRole.Title ? ctx.HelpText() : null;
        return new MenuView($"list:{c.Class:X}:{w.Address:X}",
            MenuView.Join(ctx.Msg(c.Title), CompletedWords(ctx, r), help),
            status is null ? p.Name : p.Name + ", " + status,
            MenuView.Join(p.Requester, p.Description, p.Rewards))
        { Place = (cur, ids.Count) };
    }

    /// <summary>The same text as a panel buffer, for the panel viewer.</summary>
    internal static Panel? Panel(MenuContext ctx, UiWidget w, WidgetClass c)
    {
        if (c.Quests is not { } r || ctx.ListState(w.Address) is not (>= 0 and var cur, { } ids) || cur >= ids.Count)
            return null;
        var q = ids[cur];
        var p = Parts(ctx, c, q);
        if (p is null) return null;
        var status = r.Status.TryResolve(ctx.Mem, ctx.MainBase, out var s) &&
                     ctx.U8(s + (uint)q) is { } b &&
                     r.StatusWords.TryGetValue(b, out var word) ? word : null;
        // Unlike the View key, this key includes the quest id. The "Description" label is added
        // only when a description exists.
        return InfoBuffers.PanelOf($"quest:{w.Address:X}:{q}",
            InfoBuffers.Of(p.Name, status, p.Requester),
            InfoBuffers.Of(p.Description is null ? null : "Description", p.Description),
            InfoBuffers.Labeled(p.Rewards, ", "));
    }

    /// <summary>
    /// Completed count: the game's word, then how many status bytes hold the completed state.
    /// </summary>
    static string? CompletedWords(MenuContext ctx, QuestRule r)
    {
        // Completed gives the completed state value, how many status bytes to scan, and the word's
        // message. For example, state 3 over bytes {3,1,3,0,3} gives "word 3".
        if (r.Completed is not var (state, len, w) ||
            !r.Status.TryResolve(ctx.Mem, ctx.MainBase, out var s) ||
            ctx.Bytes(s, len) is not { } bytes ||
            ctx.Msg(w) is not { } word)
            return null;
        return string.Create(C, $"{word} {bytes.Count(b => b == state)}");
    }

    /// <summary>Name and reward text for a quest. Every source may be absent.</summary>
    internal static QuestParts? Parts(MenuContext ctx, WidgetClass c, int q)
    {
        if (c.Quests is not { } r) return null;
        var name = ctx.Msg(c.Items?.For(q)) ?? $"Item {q}";
        string? requester = null, description = null, rewards = null;

        // Quest q's record is Stride bytes at Table + q * Stride. If the table cannot be resolved
        // or read, requester and rewards stay null, but the name and description are still built.
        var rec = new byte[r.Stride];
        if (r.Table.TryResolve(ctx.Mem, ctx.MainBase, out var t) &&
            ctx.Mem.TryRead(t + (uint)q * r.Stride, rec))
        {
            if (ctx.PersonName(U16(rec, r.Requester)) is { } who)
                requester = (ctx.Msg(r.RequesterLabel)?.TrimEnd() + " " + who).TrimStart();

            var bits = new List<string>();
            for (var i = 0; i < r.ItemCount; i++)
            {
                var id = U16(rec, r.Items + (uint)i * 2);
                // 0xFFFF marks an empty slot. Ids that fall in no ItemNames range are skipped on
                // the next line.
                if (id == 0xFFFF) continue;
                if (ItemName(ctx, r, id) is not { } item) continue;
                // A count is shown only above 1, as in "Sword x3". A count of null or 1 gives the
                // bare name.
                bits.Add(RewardCount(ctx, r, id) is { } n and > 1 ? string.Create(C, $"{item} x{n}") : item);
            }
            for (var i = 0; i < r.BattalionCount; i++)
            {
                var b = U16(rec, r.Battalions + (uint)i * 2);
                // Battalion ids at or above BattalionLimit are dropped.
                if (b < r.BattalionLimit && ctx.Msg(r.BattalionNames.Plus(b)) is { } bn)
                    bits.Add(bn);
            }
            var renown = U16(rec, r.Renown);
            // Trim removes the edge spaces left when the word or unit message is missing.
            if (renown > 0) bits.Add(string.Create(C, $"{ctx.Msg(r.RenownWord)} {renown} {ctx.Msg(r.Points)}").Trim());
            var money = U16(rec, r.Money);
            if (money > 0) bits.Add(string.Create(C, $"{ctx.Msg(r.MoneyWord)} {money} {ctx.Msg(r.Gold)}").Trim());
            if (bits.Count > 0)
                rewards = (ctx.Msg(r.RewardLabel) + " " + string.Join(", ", bits)).TrimStart();
        }
        if (r.Text.TryResolve(ctx.Mem, ctx.MainBase, out var txt))
            description = GameText.Clean(GameText.Msg(ctx.Mem, txt, r.TextTable, q, r.DescriptionColumn));
        return new QuestParts(name, requester, description, rewards);
    }

    /// <summary>
    /// The offset is a byte position within the record, read as two little-endian bytes.
    /// </summary>
    static int U16(byte[] rec, ulong at) => BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan((int)at));

    /// <summary>How many the quest gives. An id in no range is 1; an unreadable count is null.</summary>
    internal static int? RewardCount(MenuContext ctx, QuestRule r, int id)
    {
        foreach (var (a, b, low, high) in r.RewardCounts)
        {
            // Both ends are inclusive, so the range a=10, b=12 covers ids 10, 11 and 12.
            if (id < a || id > b) continue;
            // The star rating picks the pointer offset: high when stars reach HighStars, otherwise
            // low. A missing rating, a failed read or a null pointer gives null.
            if (ctx.Layout.ItemData?.Stars(ctx, id) is not { } stars ||
                !ctx.Mem.TryReadPointer(ctx.MainBase + (stars >= r.HighStars ? high : low), out var p) ||
                p == 0)
                return null;
            return ctx.I32(p) is { } n and > 0 ? n : null;
        }
        return 1;
    }

    /// <summary>Item name for an id. Ids outside every range return null.</summary>
    internal static string? ItemName(MenuContext ctx, QuestRule r, int id)
    {
        // Each range covers [a, a + n). The message index is the id itself, not id - a, so a=100,
        // n=50 covers ids 100 to 149.
        foreach (var (a, n, name) in r.ItemNames)
            if (id >= a && id < a + n)
                return ctx.Msg(name.Plus(id));
        return null;
    }

    /// <summary>
    /// One quest, split for the speech and panel forms. Any part may be null.
    /// </summary>
    internal sealed record QuestParts(string Name, string? Requester, string? Description, string? Rewards);
}
