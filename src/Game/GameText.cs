using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FE3HAccess.Memory;
using FE3HAccess.Voice;

namespace FE3HAccess.Game;

// Reads in-game text from the game's message data, so the speech can say what the characters say.
internal static class GameText
{
    internal const int MaxText = 1024;

    // --- tutorial pages: a header record sits before the records region and holds the magic,
    // the page count and the page stride. Each page starts with a row of check ids, one per slot;
    // 0xFFFF marks an empty slot. -------------------------------------------------------------

    internal static IReadOnlyList<int?> TutorialPages(GuestMemory mem, ulong records, Fields t, int id)
    {
        // The header record sits headerBack bytes before the records region; its magic must match
        // before the count and stride are trusted.
        ulong record = records - t["headerBack"];
        if (!mem.TryReadU32(record, out uint magic) || magic != t["magic"]) return null;
        if (!mem.TryReadU32(record + 4, out uint pages) || !mem.TryReadU32(record + 8, out uint stride) ||
            id < 0 || id >= pages || stride < t.Int("pageSlots") * 2) return null;
        int slots = t.Int("pageSlots");
        // Caps the row at 32 slots, 64 bytes, so a bad field value cannot size the buffer.
        if (slots > 32) return null;
        byte[] row = new byte[slots * 2];
        if (!mem.TryRead(records + (ulong)id * stride, row)) return null;
        List<int?> checks = new();
        for (int s = 0; s < slots; s++)
        {
            ushort check = BinaryPrimitives.ReadUInt16LittleEndian(row.AsSpan(s * 2));
            // A check id of 0xFFFF becomes null, so an empty slot keeps its place in the list.
            checks.Add(check == 0xFFFF ? null : check);
        }
        return checks;
    }

    // --- scene dialogue: the scene message block starts with [u32 1][u32 1][u32 32][u32 datasize]
    // [u32 count]; the offset list follows the 32-byte header and each offset points into the
    // text data that starts datasize bytes further on. -----------------------------------------

    internal static IReadOnlyList<string> SceneLines(GuestMemory mem, ulong arena, int scan)
    {
        byte[] bytes = new byte[scan];
        if (!mem.TryRead(arena, bytes)) return null;
        // Headers are only looked for on 4-byte boundaries, and the full 20-byte header must fit
        // inside the scanned bytes.
        for (int at = 0; at + 20 <= scan; at += 4)
        {
            if (U32(bytes, at) != 1 || U32(bytes, at + 4) != 1 || U32(bytes, at + 8) != 32) continue;
            uint size = U32(bytes, at + 12), lines = U32(bytes, at + 16);
            // Rejects false matches: the data size must hold at least one 4-byte offset per line
            // and be a multiple of 16, with 1 to 10000 lines.
            if (lines > 10000 || lines == 0 || size < lines * 4 || size % 16 != 0) continue;
            ulong block = arena + (ulong)at;
            byte[] offsets = new byte[(int)lines * 4];
            // A failed read of the offset list ends the whole search, not just this candidate.
            if (!mem.TryRead(block + 32, offsets)) return null;
            List<string> result = new((int)lines);
            for (int l = 0; l < lines; l++)
                result.Add(mem.TryReadCString(block + 32 + size + U32(offsets, l * 4), MaxText, TextEncoding.Utf8));
            return result;
        }
        return null;
    }

    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    // --- message tables: a text file held in memory (the UI text, the tutorial text, a script's
    // text) is a list of tables. At tableBase: [u32 tableCount], then tableCount u32 offsets from
    // tableBase, one per table. A table: [u32 rows][u32 columns], then rows*columns u32 offsets
    // from the table's own start, each to a NUL-terminated UTF-8 string (0 = no string); row r's
    // column k is cell r*columns + k. A reference names the table and the row (its entry); a
    // column picks one string of that row, and column -1 reads the entry as a cell index
    // straight, which for the one-column tables most references name is the row itself. ------

    // Caps against a misread header, so a bad base cannot send the lookup far afield.
    private const uint MaxTables = 4096, MaxCells = 1 << 20;

    /// <summary>The raw text of a table's entry (its control codes left in), or null when the
    /// table, entry or column lies outside the file or the text cannot be read.</summary>
    internal static string? Msg(GuestMemory mem, ulong tableBase, int table, int entry, int column = -1)
    {
        if (table < 0 || entry < 0 || !mem.TryReadU32(tableBase, out uint tables)
            || tables > MaxTables || (uint)table >= tables
            || !mem.TryReadU32(tableBase + 4 + (ulong)table * 4, out uint at) || at == 0) return null;
        ulong t = tableBase + at;
        if (!mem.TryReadU32(t, out uint rows) || !mem.TryReadU32(t + 4, out uint columns)
            || columns == 0 || (ulong)rows * columns > MaxCells) return null;
        // With a column the entry is a row and the column must lie inside it; without one the
        // entry counts cells, so entry 5 of a two-column table is row 2, column 1.
        ulong cell = column < 0 ? (ulong)entry : (ulong)entry * columns + (ulong)column;
        if ((column >= 0 && ((uint)column >= columns || (uint)entry >= rows)) || cell >= (ulong)rows * columns
            || !mem.TryReadU32(t + 8 + cell * 4, out uint text) || text == 0) return null;
        return mem.TryReadCString(t + text, MaxText, TextEncoding.Utf8);
    }

    // Control codes the engine draws itself: the gender forms EK00/EL00/EM00, the
    // %s/%d prompts, and the single-letter color/field codes.
    private static readonly Regex Gender = new(@"\u001BEK00(.*?)\u001BEL00(.*?)\u001BEM00", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex Codes = new(@"\x1B(?:%[sd]\d|[A-Z]\d{0,2})", RegexOptions.CultureInvariant);

    // Strips the control codes, keeping both gender forms, and returns the text only if it reads as text.
    internal static string Clean(string raw)
    {
        if (raw == null) return null;
        // Both gender forms are kept as "first/second" so the reader hears either wording.
        string s = Gender.Replace(raw, "$1/$2");
        s = Codes.Replace(s, "");
        // Any escape byte left over after the known codes is dropped before normalizing.
        s = Speech.Normalize(s.Replace("\x1B", ""));
        return TextDecode.LooksLikeText(s) ? s : null;
    }

    // Does the cleaned line contain the raw line's literal pieces, in order?
    internal static bool LineMatches(string raw, string clean)
    {
        if (raw == null || clean == null) return false;
        int at = 0;
        // The split uses the same codes as Clean plus a bare escape, so the literal pieces line up
        // with what Clean kept.
        foreach (string piece in Regex.Split(Gender.Replace(raw, "$1/$2"), "\u001B(?:%[sd]\\d|[A-Z]\\d{0,2})|\u001B"))
        {
            string frag = Speech.Normalize(piece);
            if (frag.Length == 0) continue;
            // Each piece is searched from the end of the last match, so the pieces must appear in
            // order.
            int hit = clean.IndexOf(frag, at, StringComparison.Ordinal);
            if (hit < 0) return false;
            at = hit + frag.Length;
        }
        return true;
    }
}
