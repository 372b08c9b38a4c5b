/*
 * Checks Speech and PrismOutput through a libprism library that appends each spoken line to a
 * file. The tests point that library at files in a temporary folder through the C environment,
 * then compare the lines it wrote. The first test covers history and muting; the second covers the
 * choice between screen reader and SAPI.
 */
using System.Runtime.InteropServices;
using FE3HAccess.Voice;
using Xunit;

namespace FE3HAccess.Tests.Voice;

// Through the Prism stand-in (stubs/build/libprism.so on LD_LIBRARY_PATH): it appends each spoken
// line to the file PRISM_STUB_OUT names, and its screen reader runs while PRISM_STUB_READER's file exists.
public sealed class SpeechTests : IDisposable
{
    /// <summary>
    /// An overwrite of 1 replaces any value already set by an earlier test.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    private readonly string _dir = Directory.CreateTempSubdirectory("speech").FullName;
    private string Heard => Path.Combine(_dir, "heard.txt");
    private string Reader => Path.Combine(_dir, "reader");

    public SpeechTests()
    {
        // The stand-in reads the C environment, which Environment.SetEnvironmentVariable does not change.
        setenv("PRISM_STUB_OUT", Heard, 1);
        setenv("PRISM_STUB_READER", Reader, 1);
    }

    public void Dispose()
    {
        unsetenv("PRISM_STUB_OUT");
        unsetenv("PRISM_STUB_READER");
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Before anything is spoken the file does not exist, which counts as no lines.
    /// </summary>
    private string[] Lines() => File.Exists(Heard) ? File.ReadAllLines(Heard) : [];

    [Fact]
    public void SpeechReachesTheVoiceWithHistoryKeysAndMute()
    {
        using (var prism = PrismOutput.Open(initialSapi: true))
        using (var speech = new Speech(prism))
        {
            // The newline and the spaces around it come out as one space: "Hello world".
            speech.Say("Hello \n world");
            speech.Say("Second");
            speech.Flush();
            // "Hidden" is heard later in the expected lines, so a line said while muted is still
            // kept.
            speech.Muted = true;
            speech.Say("Hidden");
            speech.Muted = false;
            speech.Step(-1);
            speech.Step(-1);
            speech.RepeatLast();
            speech.Flush();
            // Stop shows up as its own "(stop)" line.
            speech.Stop();
        }
        Assert.Equal(["[SAPI] (interrupt) Hello world", "[SAPI] (interrupt) Second", "[SAPI] (interrupt) Hidden",
            "[SAPI] (interrupt) Second", "[SAPI] (interrupt) Hidden", "[SAPI] (stop)"], Lines());
    }

    [Fact]
    public void ScreenReaderFirstAndTheWindowsVoiceOnlyWhileTheSettingIsOn()
    {
        using (var prism = PrismOutput.Open(initialSapi: false))
        {
            // With SAPI off and no screen reader running, "no one" reaches nothing.
            prism.Output("no one", false);
            prism.SapiFallback = true;
            // With the fallback on and no reader, the line goes to SAPI; false gives no
            // "(interrupt)" mark.
            prism.Output("voice", false);
            File.WriteAllText(Reader, "");
            Thread.Sleep(500); // the stand-in polls every 100 ms and reports the screen reader
            // Once the reader file exists and is noticed, lines go to the screen reader first.
            prism.Output("reader", true);
            prism.SapiFallback = false;
            // With the fallback off, the running reader still speaks.
            prism.Output("still reader", false);
            File.Delete(Reader);
            Thread.Sleep(500);
            // With the reader gone and SAPI off, "gone" is not heard.
            prism.Output("gone", false);
        }
        Assert.Equal(["[SAPI] voice", "[Screen reader] (interrupt) reader", "[Screen reader] still reader"], Lines());
    }
}
