using System.Text;
using System.Text.RegularExpressions;

namespace FE3HAccess.Memory;

/// <summary>Turns the game's string bytes into text, and tells text meant for a player from the
/// engine's own names that sit in the same places.</summary>
internal static class TextDecode
{
    // One word that ends as a file name does: a letter or digit, a dot and a short lowercase
    // extension ("ev01.bin"; "Lv.10" is no file name).
    private static readonly Regex FileName = new(@"[\p{L}\p{N}]\.[a-z][a-z0-9]{0,3}$", RegexOptions.CultureInvariant);

    /// <summary>UTF-8 or UTF-16 (little-endian) bytes without their terminator. Bytes that are
    /// no valid character come out as U+FFFD, which LooksLikeText turns down.</summary>
    internal static string Decode(ReadOnlySpan<byte> bytes, TextEncoding enc) =>
        enc == TextEncoding.Utf16 ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Whether a line reads as something to say: it has a letter, and no control character or
    /// broken byte. A single word is turned down when it is an engine name: a bank name or an
    /// enum ("VOICE_BANK_01": an underscore), a path (a backslash, or two slashes; one slash is
    /// text, as in "he/she") or a file name ("ev01.bin").
    /// </summary>
    internal static bool LooksLikeText(string s)
    {
        if (!s.Any(char.IsLetter)) return false;
        if (s.Any(c => char.IsControl(c) || c == '\uFFFD')) return false;
        if (s.Contains(' ')) return true;
        return !s.Contains('_') && !s.Contains('\\') && s.Count(c => c == '/') < 2 && !FileName.IsMatch(s);
    }
}
