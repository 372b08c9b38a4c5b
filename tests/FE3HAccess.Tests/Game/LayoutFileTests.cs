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

    // Every text of the file (with the ids screens read their titles at) has an id of its own, and each
    // text base the menus add an index to a room as large as the index runs (the bound the code or the
    // layout puts on it) where no other text, nor another base, lies; the battle's weapons and gambits too.
    [Fact]
    public void EveryTextHasAnIdAndEveryIndexedBaseARoomOfItsOwn()
    {
        static IEnumerable<(string Path, int Table, int Id)> Texts(JsonNode? n, string path) => n switch
        {
            JsonArray { Count: 2 } p when p[0] is JsonValue t && t.TryGetValue(out int table) && p[1] is JsonValue i
                && i.TryGetValue(out int id) => [(path, table, id)],
            JsonArray a => a.SelectMany((x, k) => Texts(x, path + "." + ((x as JsonObject)?["kind"] ?? k.ToString()))),
            JsonObject o => o.SelectMany(p => Texts(p.Value, $"{path}.{p.Key}")),
            JsonValue v when v.TryGetValue(out int id) && new[] { "hairBase", "titleId", "goalsTitleId", "sessionsTitle", "titleA",
                "titleB", "titleC" }.Any(k => path.EndsWith("." + k)) => [(path, 1, id)],
            _ => [],
        };
        var texts = Texts(JsonNode.Parse(File.ReadAllText(Shipped)), "").Where(x => x.Table > 0).ToList();
        Assert.Equal(texts.Count, texts.DistinctBy(x => (x.Table, x.Id)).Count());
        (string Base, int Count)[] rooms = [("battalions.text.ranks", 256), ("prep.words.tiers", 7), ("notes.years", 64),
            ("notes.history", 64), ("notes.status", 64), ("notes.interests", 64), ("notes.likes", 64), ("notes.dislikes", 64),
            ("certification.words.letters", 128), ("calendar.texts.missions", 1000), ("calendar.texts.notices", 1000),
            ("calendar.texts.events", 256), ("calendar.texts.ongoing", 256), ("Conditions.conditions.texts", 256),
            ("Replenish.texts.tabs", 64), ("HouseChoice.texts.nations", 16), ("ClassAbilities.texts.classes", 100),
            ("Appearance.hairBase", 256), ("ChapterBanner.texts.quest", 151), ("StatBonus.texts.classes", 100),
            ("StatBonus.texts.stats", 10), ("SaintStatues.texts.statues", 4), ("SaintStatues.texts.bonuses", 4 * 0x40),
            ("battle.texts.weapon", 400), ("battle.texts.gambit", 100), ("battle.texts.gambitDescription", 100)];
        foreach (var (name, count) in rooms)
        {
            var b = texts.Single(x => x.Path.EndsWith("." + name));
            Assert.DoesNotContain(texts, x => x != b && x.Table == b.Table && x.Id >= b.Id && x.Id < b.Id + count);
        }
    }

    // The tea choice's countdown as App.Timers joins it: the timer window's frame running down from its
    // frame count to 0, each of the last five seconds once.
    [Fact]
    public void TheTeaCountdownTicksItsLastFiveSeconds()
    {
        var tea = GameLayout.Load(Shipped).Menus!.Classes.Single(c => c.Kind == WidgetKind.TeaChoice).Fields;
        const ulong timer = 0x1000, layout = 0x2000, anim = 0x3000, res = 0x4000;
        var p = new FakeProcess().WriteU32(timer + tea["timerLimit"], 600).WritePtr(timer + tea["timerLayout"], layout)
            .WritePtr(layout + tea["timerAnim"], anim).WritePtr(anim + tea["animRes"], res).WriteU16(res + tea["resFrames"], 100);
        UiWidget[] widgets = [new(0, timer, tea["timer"])];
        var ticks = new TeaTimer(5, tea.Int("timerRate"));
        var heard = new[] { 50f, 40, 30, 20, 10, 0 }.Select(frame =>
        {
            p.WriteF32(anim + tea["animFrame"], frame);
            var count = TeaTime.Countdown(new GuestMemory(p, 0), widgets, tea);
            return ticks.Update(count?.From, count?.Seconds);
        });
        Assert.Equal([null, 5, 4, 3, 2, 1], heard);
    }
}
