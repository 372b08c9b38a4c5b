using System.Buffers.Binary;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>A range of item ids with its name and description messages, its item
/// table and its shop table.</summary>
internal sealed record ItemRange(int From, int Count, MsgRef Names, MsgRef Descriptions,
    PointerChain Data, PointerChain Shop, int ShopCount, ulong ShopStride,
    bool Indexed = false, int? StarsAt = null);

internal sealed record ItemData(IReadOnlyList<ItemRange> Ranges,
    ulong DataStride, ulong Uses, ulong ShopItem, ulong Buy, ulong Sell, MsgRef Gold)
{
    /// <summary>
    /// Ranges are searched in order, so when two overlap the first listed one wins.
    /// </summary>
    internal ItemRange? RangeOf(int id) => Ranges.FirstOrDefault(r => id >= r.From && id < r.From + r.Count);

    /// <summary>The item's name. Null when no range holds the id.</summary>
    internal string? Name(MenuContext ctx, int id) => RangeOf(id) is { } r ? ctx.Msg(r.Names.Plus(id)) : null;

    /// <summary>Its tooltip text.</summary>
    internal string? Description(MenuContext ctx, int id) => RangeOf(id) is { } r ? ctx.Msg(r.Descriptions.Plus(id)) : null;

    /// <summary>The item's maximum uses, read from its item record. Null for a
    /// range without an item table.</summary>
    internal int? MaxUses(MenuContext ctx, int id) =>
        RangeOf(id) is { } r && r.Data is { } data && data.TryResolve(ctx.Mem, ctx.MainBase, out var d)
            ? ctx.U8(d + (ulong)(id - r.From) * DataStride + Uses) is { } u ? u : null
            : null;

    /// <summary>The shop's buy price and, outside an indexed range, its sell price
    /// (the 0xffffffff buy entry means unavailable).</summary>
    internal (uint Buy, uint? Sell)? Prices(MenuContext ctx, int id)
    {
        // The buy price is checked before anything else, so a record marked unavailable yields
        // null rather than a price pair.
        if (ShopRecord(ctx, id) is not { } b || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)Buy)) == 0xffffffff)
            return null;
        // ShopRecord returned a record, which it only does when a range holds the id, so RangeOf
        // cannot be null here.
        var indexed = RangeOf(id)!.Indexed;
        return (BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)Buy)),
            indexed ? null : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)Sell)));
    }

    /// <summary>Stars, 1 to 5: the shop record's byte at <c>StarsAt</c> plus one.
    /// Null when the range declares no such byte or it holds 5 or more.</summary>
    internal int? Stars(MenuContext ctx, int id)
    {
        // A stored byte of 0 to 4 becomes 1 to 5 stars; the length check guards a record shorter
        // than StarsAt.
        if (RangeOf(id) is not { StarsAt: { } at } || ShopRecord(ctx, id) is not { } b
            || at >= b.Length || b[at] >= 5)
            return null;
        return b[at] + 1;
    }

    /// <summary>The shop record, however the range lays records out: a fixed
    /// table of <c>ShopCount</c> records found by <c>ShopItem</c>, or — when
    /// the range is indexed — one record per item found by its own id.</summary>
    internal byte[]? ShopRecord(MenuContext ctx, int id)
    {
        if (RangeOf(id) is not { } r || !r.Shop.TryResolve(ctx.Mem, ctx.MainBase, out var s))
            return null;
        // An indexed range has no item field to match, so the record sits at its offset times
        // ShopStride; an offset at or past ShopCount gives null.
        if (r.Indexed)
            return id - r.From < r.ShopCount ? ctx.Bytes(s + (ulong)(id - r.From) * r.ShopStride, (int)r.ShopStride) : null;
        // The whole table is read at once and searched here, so one memory read covers every
        // record; ShopCount is capped at 4096 by Parse, bounding this allocation.
        var table = new byte[r.ShopCount * (int)r.ShopStride];
        if (!ctx.Mem.TryRead(s, table))
            return null;
        for (var i = 0; i < r.ShopCount; i++)
        {
            var record = table.AsSpan(i * (int)r.ShopStride, (int)r.ShopStride);
            // In a fixed table the record stores the item's offset within its range, not the full
            // id, so id 105 in a range from 100 matches a stored 5.
            if (BinaryPrimitives.ReadUInt16LittleEndian(record[(int)ShopItem..]) == id - r.From)
                return record.ToArray();
        }
        return null;
    }

    /// <summary>Parsed from layout.json (<c>menus.itemData</c>); a missing key
    /// throws.</summary>
    internal static ItemData Parse(JsonElement e,
        Func<JsonElement, string, PointerChain> chain, Func<JsonElement, string, MsgRef> msg,
        Func<JsonElement, string, Fields> fields)
    {
        const string where = "menus.itemData";
        var g = fields(e, where);
        if (!e.TryGetProperty("ranges", out var ranges) || ranges.ValueKind != JsonValueKind.Array)
            throw new FormatException("layout: " + where + " needs 'ranges'");

        var parsed = ranges.EnumerateArray().Select((r, i) =>
        {
            var path = $"{where}.ranges[{i}]";
            var rf = fields(r, path);
            var indexed = r.TryGetProperty("indexed", out var idx) && idx.ValueKind == JsonValueKind.True;
            // Only indexed ranges may omit 'data'; they then carry a null item table, and MaxUses
            // returns null for them.
            if (!indexed && !r.TryGetProperty("data", out _))
                throw new FormatException("layout: " + path + " needs 'data'");
            return new ItemRange(rf.Int("from"), rf.Int("count"),
                msg(Prop(r, "names", path), path + ".names"),
                msg(Prop(r, "descriptions", path), path + ".descriptions"),
                r.TryGetProperty("data", out _) ? chain(r, "data") : null!,
                chain(r, "shop"), rf.Int("shopCount"), rf["shopStride"],
                indexed, rf.Has("starsAt") ? rf.Int("starsAt") : null);
        }).ToArray();
        // The shared field offsets are parsed before checking, since every range's stride is
        // tested against them.
        var d = new ItemData(parsed, g["dataStride"], g["uses"], g["shopItem"],
            g["buy"], g["sell"], msg(Prop(e, "gold", where), where + ".gold"));
        // Every field read from a shop record must lie inside ShopStride bytes.
        // Indexed ranges are not checked against shopItem or sell.
        foreach (var r in parsed)
            if (r.ShopStride < d.Buy + 4 || r.ShopCount is < 0 or > 4096
                || r.StarsAt is { } at && (at < 0 || (ulong)at >= r.ShopStride)
                || !r.Indexed && (r.ShopStride < d.ShopItem + 2 || r.ShopStride < d.Sell + 4))
                throw new FormatException("layout: " + where + ": a range's shop records are too short for its fields");
        return d;
    }

    /// <summary>
    /// Throws with the layout path so a missing key names where it was expected.
    /// </summary>
    private static JsonElement Prop(JsonElement e, string name, string where)
        => e.TryGetProperty(name, out var v) ? v : throw new FormatException($"layout: {where} needs '{name}'");
}
