using FE3HAccess.GameFiles;
using Xunit;

namespace FE3HAccess.Tests.GameFiles;

public class EdenGamesTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fe3h-eden-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnEntryComesBackFromTheTitlesContent(bool installed)
    {
        // FE3H_EDEN_USER names a user folder to keep, for running --game-files on it.
        var root = Environment.GetEnvironmentVariable("FE3H_EDEN_USER") ?? _root;
        byte[] first = [.. Enumerable.Range(0, 100).Select(i => (byte)i)], second = "walls and doors"u8.ToArray();
        TestContent.UserFolder(root, installed, first, second);

        var games = EdenGames.Open(root, out var openNote);
        Assert.True(games != null, openNote);
        using var archive = games.Archive(TestContent.Title, out var note);
        Assert.True(archive != null, note);
        Assert.Equal(second, archive.Entry(1));
        Assert.Equal(first, archive.Entry(0));
    }

    [Theory]
    [InlineData("header_key", TestContent.Title, "did not open with header_key")]
    [InlineData("key_area_key_application_00", TestContent.Title, "did not decrypt")]
    [InlineData(null, TestContent.Title + 0x800, "no program content for it")]
    public void AWrongKeyOrAnotherTitleIsSaid(string? wrongKey, ulong title, string said)
    {
        TestContent.UserFolder(_root, false, new byte[] { 1, 2, 3 });
        if (wrongKey != null)
            File.AppendAllText(Path.Combine(_root, "keys", "prod.keys"), $"{wrongKey} = {new string('0', wrongKey == "header_key" ? 64 : 32)}\n");

        Assert.Null(EdenGames.Open(_root, out _)!.Archive(title, out var note));
        Assert.Contains(said, note);
    }
}
