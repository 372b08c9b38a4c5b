/*
 * Checks the settings layer end to end. SettingsFile.Rewrite changes matching keys where they
 * stand and appends new ones. Settings.LoadOrCreate writes the sample file when none exists and
 * reads saved values back. Settings.Set rejects values it cannot parse. DataFolder picks a run
 * folder.
 */
using FE3HAccess.Core;
using Xunit;

namespace FE3HAccess.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void RewriteKeepsCommentsAndLineEnds()
    {
        // Every line ends in CRLF, so the rewritten and appended lines must keep CRLF too.
        string text = "# top\r\npoll_hz = 30\r\n# remote below\r\nremote = false\r\n";
        // "Remote " matches "remote" despite the case and trailing space, so the match ignores
        // both; "romfs" has no line yet, so it goes at the end.
        string written = SettingsFile.Rewrite(text, [("Remote ", "true"), ("romfs", "C:\\x")]);
        Assert.Equal("# top\r\npoll_hz = 30\r\n# remote below\r\nremote = true\r\nromfs = C:\\x\r\n", written);
        // A file without a final newline still gets one after the changed last line, using the
        // file's own LF ending.
        Assert.Equal("a = 1\nb = 2\n", SettingsFile.Rewrite("a = 1\nb = 1", [("b", "2")]));
    }

    [Fact]
    public void LoadOrCreateWritesTheSampleAndReadsBackASavedChange()
    {
        // A fresh empty folder, so the file is missing and LoadOrCreate must write the sample
        // before reading it.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "fe3h-access.ini");
        var first = Settings.LoadOrCreate(path);
        Assert.StartsWith("# FE3H Access settings.", File.ReadAllText(path));
        Assert.Equal(-10, first.ReelLeadMs);
        Assert.Equal("Ctrl+Shift+Q", first.KeyQuit);

        // Save goes through the same rewrite, so the comment above "remote" has to survive.
        SettingsFile.Save(path, ("reel_lead_ms", "40"), ("remote", "true"), ("key_item_last_2", "Ctrl+End"));
        var again = Settings.LoadOrCreate(path);
        Assert.Equal(40, again.ReelLeadMs);
        Assert.True(again.Remote);
        Assert.Equal("Ctrl+End", again.KeyItemLast2);
        Assert.Contains("# Remote control: a developer's testing tool. Leave it off.\r\nremote = true\r\n", File.ReadAllText(path));
    }

    [Fact]
    public void EverySampleKeyHasItsProperty()
    {
        var s = new Settings();
        // The value is everything after the first '='; a sample line counts as unread when Set
        // refuses its key or value.
        var unread = SettingsFile.Sample.Split("\r\n")
            .Where(l => SettingsFile.KeyOf(l) is { } k && !s.Set(k, l[(l.IndexOf('=') + 1)..]))
            .Select(SettingsFile.KeyOf);
        // Only these two sample keys have no property; every other sample key must be accepted
        // with its sample value.
        Assert.Equal(["debug_link", "debug_port"], unread);
    }

    [Fact]
    public void ABadValueKeepsTheOldOne()
    {
        var s = new Settings();
        // "fast" does not parse, so Set returns false and PollHz keeps its default of 30.
        Assert.False(s.Set("poll_hz", "fast"));
        Assert.Equal(30, s.PollHz);
        Assert.True(s.Set("dialogue", "false"));
        Assert.False(s.Dialogue);
    }

    [Fact]
    public void DataFolderIsTheAppsOwnWhenWritableElseTheUsers()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // A writable folder is returned as given, and checking it leaves no file behind.
        Assert.Equal(dir, DataFolder.ForThisRun(dir));
        Assert.Empty(Directory.GetFiles(dir));

        // A folder that isn't there can't be written either; the user's folder is under XDG_DATA_HOME here.
        string? was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The variable is restored in the finally, so later tests see the environment unchanged.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "user"));
        try
        {
            string other = DataFolder.ForThisRun(Path.Combine(dir, "missing"));
            Assert.Equal(Path.Combine(dir, "user", "FE3H Access"), other);
            Assert.True(Directory.Exists(other));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", was); }
    }
}
