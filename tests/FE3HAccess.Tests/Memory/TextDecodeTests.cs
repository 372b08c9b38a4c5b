/*
 * Checks GuestMemory.TryReadCString in both encodings and with a length limit, and
 * TextDecode.LooksLikeText on sample strings.
 */
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Memory;

public class TextDecodeTests
{
    [Fact]
    public void CStringsReadInBothEncodings()
    {
        var fake = new FakeProcess().WriteUtf8(0x1000, "Dimitri: À bientôt").WriteUtf16(0x2000, "Édelgard");
        var mem = new GuestMemory(fake, 0);
        // Without an encoding argument the string is read as UTF-8, accented characters included.
        Assert.Equal("Dimitri: À bientôt", mem.TryReadCString(0x1000, 64));
        Assert.Equal("Édelgard", mem.TryReadCString(0x2000, 64, TextEncoding.Utf16));
        // No terminator within the limit.
        Assert.Null(mem.TryReadCString(0x1000, 8));
    }

    /// <summary>
    /// Sentences, "he/she" and "Lv.10" count as text. Names with underscores, paths, file names, an
    /// escape character, a replacement character and a bare "12 / 30" do not.
    /// </summary>
    [Theory]
    [InlineData("Byleth: Hello there.", true)]
    [InlineData("he/she", true)]
    [InlineData("Lv.10", true)]
    [InlineData("VOICE_BANK_01", false)]
    [InlineData("data/ev/ev01", false)]
    [InlineData("ev01.bin", false)]
    [InlineData("Hello\u001BK0", false)]
    [InlineData("Hello \uFFFD", false)]
    [InlineData("12 / 30", false)]
    public void TellsTextFromEngineNames(string s, bool text) => Assert.Equal(text, TextDecode.LooksLikeText(s));
}
