using System.Text.Json.Nodes;
using FE3HAccess.Game;
using FE3HAccess.Memory;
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

    // The tea choice's countdown as App.Timers joins it: the timer window's frame running up to its
    // frame count, each of the last five seconds once.
    [Fact]
    public void TheTeaCountdownTicksItsLastFiveSeconds()
    {
        var tea = GameLayout.Load(Shipped).Menus!.Classes.Single(c => c.Kind == WidgetKind.TeaChoice).Fields;
        const ulong timer = 0x1000, layout = 0x2000, anim = 0x3000, res = 0x4000;
        var p = new FakeProcess().WriteU32(timer + tea["timerLimit"], 600).WritePtr(timer + tea["timerLayout"], layout)
            .WritePtr(layout + tea["timerAnim"], anim).WritePtr(anim + tea["animRes"], res).WriteU16(res + tea["resFrames"], 100);
        UiWidget[] widgets = [new(0, timer, tea["timer"])];
        var ticks = new TeaTimer(5, tea.Int("timerRate"));
        var heard = new[] { 50f, 60, 70, 80, 90, 100 }.Select(frame =>
        {
            p.WriteF32(anim + tea["animFrame"], frame);
            var count = TeaTime.Countdown(new GuestMemory(p, 0), widgets, tea);
            return ticks.Update(count?.From, count?.Seconds);
        });
        Assert.Equal([null, 5, 4, 3, 2, 1], heard);
    }
}
