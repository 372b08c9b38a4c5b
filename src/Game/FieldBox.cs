/*
 * Reads menu state from live widgets through a MenuContext, using offsets and flag masks from a
 * FieldsRule: the selected panel cell, the help box text and the item box values. Each lookup
 * returns the first widget that matches, in ctx.Widgets order, or null.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal static class FieldBox
{
    internal static (UiWidget panel, int row, int col)? Selected(MenuContext ctx, FieldsRule r, IEnumerable<ulong> panels)
    {
        var set = panels.ToHashSet();
        foreach (var w in ctx.Widgets)
        {
            if (!set.Contains(w.Class)) continue;
            // Every bit of r.Selected must be set, and a failed flags read skips the widget.
            if (ctx.U32(w.Address + r.PanelFlags) is not { } flags || ((int)flags & r.Selected) != r.Selected)
                continue;
            if (ctx.I32(w.Address + r.Cursor) is not { } row || ctx.I32(w.Address + r.Column) is not { } col)
                continue;
            // Rows outside 0 to 63 and columns outside 0 to 15 are skipped, which keeps Place
            // codes within one panel distinct.
            if (row is >= 0 and < 64 && col is >= 0 and < 16)
                return (w, row, col);
        }

        return null;
    }

    internal static (string? title, string? text)? Help(MenuContext ctx, FieldsRule r)
    {
        foreach (var w in ctx.Widgets)
        {
            if (w.Class != r.HelpBox) continue;
            if (ctx.U32(w.Address + r.HelpFlags) is not { } flags || ((int)flags & r.HelpShown) == 0)
                continue;
            // Follows the pointer stored at the offset and reads a UTF-8 string of at most 1024
            // bytes; a failed pointer read gives null.
            string? Read(ulong at) => ctx.Mem.TryReadPointer(w.Address + at, out var p)
                ? GameText.Clean(ctx.Mem.TryReadCString(p, 1024, TextEncoding.Utf8)) : null;
            var title = Read(r.HelpTitle);
            var text = Read(r.HelpText);
            return title is not null || text is not null ? (title, text) : null;
        }

        return null;
    }

    internal static (int item, int uses)? ItemShown(MenuContext ctx, FieldsRule r)
    {
        foreach (var w in ctx.Widgets)
        {
            if (w.Class != r.ItemBox) continue;
            if (ctx.U32(w.Address + r.ItemFlags) is not { } flags || ((int)flags & r.ItemShown) == 0)
                continue;
            if (ctx.U16(w.Address + r.Item) is not { } item
                || ctx.U16(w.Address + r.Uses) is not { } uses)
                continue;
            return (item, uses);
        }

        return null;
    }

    /// <summary>
    /// Example: class low bits 0x12, row 3 and column 5 give 18*4096 + 192 + 5 = 73925.
    /// </summary>
    internal static int Place(UiWidget panel, int row, int col) => (int)(panel.Class & 0xFFFF) * 4096
        + row * 64 + col;

    /// <summary>
    /// Null when the class has no map or the cell falls outside that row's bounds.
    /// </summary>
    internal static string? ValueKey(FieldsRule r, ulong cls, int row, int col)
        => r.Maps.TryGetValue(cls, out var map) && row >= 0 && row < map.Count && col >= 0 && col < map[row].Count
            ? map[row][col] : null;
}
