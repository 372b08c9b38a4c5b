using System.Text.Json.Nodes;
using FE3HAccess.Game;
using Xunit;

namespace FE3HAccess.Tests.Game;

public class LayoutFileTests
{
    // The shipped layout, copied beside the program (and so beside the tests) by the build.
    private static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "layouts", "fe3h-1.2.0-us.json");

    [Fact]
    public void TheShippedFileLoadsWithEveryPart()
    {
        var l = GameLayout.Load(Shipped);
        Assert.NotNull(l.Dialogue);
        Assert.NotNull(l.Battle);
        Assert.NotNull(l.Walk);
        Assert.NotNull(l.Movies);
        // A class for each screen kind the program reads.
        Assert.Equal(Enum.GetValues<WidgetKind>(), l.Menus!.Classes.Select(c => c.Kind).Distinct().Order());
    }

    [Fact]
    public void AFieldMissingFailsWithItsName()
    {
        var json = JsonNode.Parse(File.ReadAllText(Shipped))!;
        var title = json["menus"]!["classes"]!.AsArray().Single(c => (string?)c!["kind"] == "Title")!.AsObject();
        title.Remove("logoFlag");
        var e = Assert.Throws<FormatException>(() => GameLayout.Parse(json.ToJsonString()));
        Assert.Contains("'logoFlag'", e.Message);
    }
}
