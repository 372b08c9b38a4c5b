/*
 * Turns the JSON layout file into a GameLayout, checking each part before anything uses it. The
 * code checks and reloc checks are required and validated first. The dialogue section is read by
 * ParseDialogue, while the menus, battle, walk and movies sections go to their own parsers and
 * stay null when they are absent. Addresses and offsets are written as 0x-prefixed hex strings.
 * Each bad or missing required field throws a FormatException that names it.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// The dialogue log: a ring of entries, each with its text, speaker, count
/// and next fields. The offsets come from the layout file rather than the code.
/// </summary>
internal sealed class DialogueLayout
{
    public required ulong LogBase { get; init; }
    public required ulong EntryStride { get; init; }
    /// <summary>
    /// ParseDialogue rejects any capacity below 1.
    /// </summary>
    public required int Capacity { get; init; }
    public required ulong TextOffset { get; init; }
    /// <summary>
    /// The default of 400 bytes, or the configured value, must fit inside EntryStride after
    /// TextOffset.
    /// </summary>
    public int TextMaxBytes { get; init; } = 400;
    public required ulong SpeakerOffset { get; init; }
    /// <summary>
    /// Like the text, this must fit inside EntryStride after SpeakerOffset.
    /// </summary>
    public int SpeakerMaxBytes { get; init; } = 128;
    public required ulong CountOffset { get; init; }
    public required ulong NextOffset { get; init; }

    /// <summary>Where the external message index sits, where there is one.</summary>
    public ulong? MsgIndexOffset { get; init; }

    /// <summary>
    /// When the JSON gives no textEncoding, this is UTF-8.
    /// </summary>
    public TextEncoding TextEncoding { get; init; }

    /// <summary>Markup to remove before a line reaches the screen.</summary>
    public IReadOnlyList<Regex> StripPatterns { get; init; } = [];

    /// <summary>
    /// ParseDialogue rejects any value below 1.
    /// </summary>
    public int SettlePolls { get; init; } = 2;
}

/// <summary>
/// Where the game keeps things the access layer narrates. Each part past the
/// version checks is optional. Version-specific locations all live in this one file.
/// </summary>
internal sealed class GameLayout
{
    public required string Version { get; init; }

    /// <summary>Fingerprints of the game's own code for this version.</summary>
    public required IReadOnlyList<CodeCheck> CodeChecks { get; init; }

    public required IReadOnlyList<RelocCheck> RelocChecks { get; init; }

    /// <summary>
    /// This holds null when the file has no dialogue object, even though the type is not marked
    /// nullable.
    /// </summary>
    public DialogueLayout Dialogue { get; init; } = null!;
    public MenuLayout? Menus { get; init; }
    public BattleLayout? Battle { get; init; }
    public WalkLayout? Walk { get; init; }
    public MovieLayout? Movies { get; init; }
    /// <summary>The game's title id, for reading its files through Eden.</summary>
    public ulong? TitleId { get; init; }

    public static GameLayout Load(string path) => Parse(File.ReadAllText(path));

    public static GameLayout Parse(string json)
    {
        // The layout file may contain comments and trailing commas.
        using var doc = JsonDocument.Parse(json, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        var checks = new List<CodeCheck>();
        if (root.TryGetProperty("codeChecks", out var cc) && cc.ValueKind == JsonValueKind.Array)
            foreach (var entry in cc.EnumerateArray())
            {
                // An entry without sha256 goes through CodeCheck.Of with its raw bytes. An entry
                // with sha256 must also give a length.
                if (!entry.TryGetProperty("sha256", out _))
                {
                    checks.Add(CodeCheck.Of(Hex(entry, "textOffset"), Convert.FromHexString(Str(entry, "bytes"))));
                    continue;
                }
                var offset = Hex(entry, "textOffset");
                if (!entry.TryGetProperty("length", out var len) || !len.TryGetInt32(out var l))
                    throw new FormatException("layout: a codeChecks fingerprint needs its 'length'");
                checks.Add(new CodeCheck(offset, l, Convert.FromHexString(Str(entry, "sha256"))));
            }
        if (checks.Count == 0) throw new FormatException("layout: codeChecks is empty");
        // This check applies to every entry, including those built from raw bytes, so each must
        // cover 16 to 256 bytes and carry a 32-byte hash.
        if (checks.Any(c => c.Length is < 16 or > 256 || c.Sha256.Length != 32))
            throw new FormatException("layout: each codeChecks entry must cover 16 to 256 bytes, with a 32-byte sha256");
        var relocs = new List<RelocCheck>();
        if (root.TryGetProperty("relocChecks", out var rc) && rc.ValueKind == JsonValueKind.Array)
            foreach (var entry in rc.EnumerateArray())
                relocs.Add(new RelocCheck(Hex(entry, "offset"), Hex(entry, "addend")));
        // At least two reloc checks are required, since they vote.
        if (relocs.Count < 2)
            throw new FormatException("layout: relocChecks needs at least 2 entries (they vote)");
        return new GameLayout
        {
            Version = Str(root, "version"),
            CodeChecks = checks,
            RelocChecks = relocs,
            Dialogue = root.TryGetProperty("dialogue", out var d) && d.ValueKind == JsonValueKind.Object ? ParseDialogue(d) : null!,
            Menus = root.TryGetProperty("menus", out var m) && m.ValueKind == JsonValueKind.Object ? MenuLayout.Parse(m) : null,
            Battle = root.TryGetProperty("battle", out var b) && b.ValueKind == JsonValueKind.Object ? BattleLayout.Parse(b) : null,
            Walk = root.TryGetProperty("walk", out var w) && w.ValueKind == JsonValueKind.Object ? WalkLayout.Parse(w) : null,
            Movies = root.TryGetProperty("movies", out var mv) && mv.ValueKind == JsonValueKind.Object ? MovieLayout.Parse(mv) : null,
            TitleId = root.TryGetProperty("titleId", out var t) ? ParseHex(t) : null,
        };
    }

    private static DialogueLayout ParseDialogue(JsonElement d)
    {
        var dialogue = new DialogueLayout
        {
            LogBase = Hex(d, "logBase"),
            EntryStride = Hex(d, "entryStride"),
            Capacity = Int(d, "capacity", 0),
            TextOffset = Hex(d, "textOffset"),
            TextMaxBytes = Int(d, "textMaxBytes", 400),
            SpeakerOffset = Hex(d, "speakerOffset"),
            SpeakerMaxBytes = Int(d, "speakerMaxBytes", 128),
            CountOffset = Hex(d, "countOffset"),
            NextOffset = Hex(d, "nextOffset"),
            MsgIndexOffset = d.TryGetProperty("msgIndexOffset", out var mi) ? ParseHex(mi) : null,
            TextEncoding = Enc(d, "textEncoding"),
            SettlePolls = Int(d, "settlePolls", 2),
            StripPatterns = d.TryGetProperty("stripPatterns", out var sp) && sp.ValueKind == JsonValueKind.Array
                ? [.. sp.EnumerateArray().Select(x => new Regex(x.GetString()!, RegexOptions.CultureInvariant))]
                : [],
        };
        if (dialogue.Capacity < 1)
            throw new FormatException("layout: dialogue.capacity must be at least 1");
        if (dialogue.SettlePolls < 1)
            throw new FormatException("layout: dialogue.settlePolls must be at least 1");
        // Both fields must end within one entry. For example, with a stride of 0x200 (512), text
        // at 0x10 plus 400 ends at 416 and fits, but a speaker at 0x1A0 (416) plus 128 ends at 544
        // and is rejected.
        if (dialogue.EntryStride == 0 || dialogue.TextOffset + (ulong)dialogue.TextMaxBytes > dialogue.EntryStride
            || dialogue.SpeakerOffset + (ulong)dialogue.SpeakerMaxBytes > dialogue.EntryStride)
            throw new FormatException("layout: dialogue text and speaker fields must fit inside entryStride");
        // The message index is read as four bytes, so it too must end within the stride.
        if (dialogue.MsgIndexOffset is { } off && off + 4 > dialogue.EntryStride)
            throw new FormatException("layout: dialogue.msgIndexOffset must fit inside entryStride");
        return dialogue;
    }

    private static ulong Hex(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) ? ParseHex(v) : throw new FormatException("layout: missing '" + name + "'");

    /// <summary>
    /// Only JSON strings with a 0x or 0X prefix are accepted; bare numbers throw. A string of just
    /// "0x" also fails, because TryParse rejects the empty rest.
    /// </summary>
    internal static ulong ParseHex(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.String && v.GetString() is { } s
            && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && ulong.TryParse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return value;
        throw new FormatException($"layout: '{v}' is not a 0x-prefixed hex string");
    }

    // Like Hex, this fails with the field's name instead of a bare exception.
    private static string Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.GetString() is { } s ? s : throw new FormatException("layout: missing '" + name + "'");

    /// <summary>
    /// The fallback is used only when the field is missing. A field that is present but not a
    /// 32-bit integer makes GetInt32 throw.
    /// </summary>
    private static int Int(JsonElement obj, string name, int fallback) =>
        obj.TryGetProperty(name, out var v) ? v.GetInt32() : fallback;

    /// <summary>
    /// A missing field means UTF-8. Only the exact lowercase strings utf8 and utf16 are accepted;
    /// anything else, including a JSON null, throws.
    /// </summary>
    private static TextEncoding Enc(JsonElement obj, string name) =>
        !obj.TryGetProperty(name, out var v) ? TextEncoding.Utf8 :
        v.GetString() switch
        {
            "utf8" => TextEncoding.Utf8,
            "utf16" => TextEncoding.Utf16,
            var s => throw new FormatException($"layout: {name} '{s}' must be utf8 or utf16"),
        };
}
