/*
 * Tests three rules on hand-built memory. The calendar's events list counts rows, the threat
 * reader lists attackers for an empty square in range, and MapPlaces looks up areas. The calendar
 * test writes its message table, calendar chains and events-list widget straight into a
 * FakeProcess and builds the menu layout by hand. The other two use BattleWorld or plain arrays.
 */
using FE3HAccess.Game;
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Game;

/// <summary>The rules mended while bringing the game layer into the build.</summary>
public sealed class GameFixTests
{
    private const ulong Main = 0x100000;

    /// <summary>
    /// Field offsets by name, with "test" as the table's label.
    /// </summary>
    private static Fields F(params (string, ulong)[] v) => new(v.ToDictionary(p => p.Item1, p => p.Item2), "test");
    /// <summary>
    /// A chain that reads its base address directly, with no pointers to follow.
    /// </summary>
    private static PointerChain At(ulong b) => new(b, []);

    [Fact]
    public void CalendarEventRowCountsTheExtraRowsOfADayPassedInAnEarlierMonth()
    {
        var p = new FakeProcess();
        // Message table 0: entry 1 "Festival", entry 2 "Events".
        p.WriteU32(Main + 0x10000, 1).WriteU32(Main + 0x10004, 8).WriteU32(Main + 0x10008, 4).WriteU32(Main + 0x1000C, 1)
            .WriteU32(Main + 0x10014, 0x40).WriteUtf8(Main + 0x10008 + 0x40, "Festival")
            .WriteU32(Main + 0x10018, 0x50).WriteUtf8(Main + 0x10008 + 0x50, "Events");
        // Today is January 5: route 0 reads the shared calendar, whose week 0 record holds month 0.
        p.WritePtr(Main + 0x300, Main + 0x400).WritePtr(Main + 0x400, Main + 0x500).WritePtr(Main + 0x500, Main + 0x600)
            .WriteU32(Main + 0x604, 1).WritePtr(Main + 0x510, Main + 0x700).Write(Main + 0x220, [5]);
        // Only the chains and fields the events list reads are given; the rest stay default or
        // empty.
        var personal = new PersonalRule(default, default, default, default, default, [], [], At(0x230), At(0x200), At(0x210),
            At(0x220), new Dictionary<int, ulong>(), 0x300,
            F(("managerCount", 0), ("entries", 0x10), ("entryStride", 8), ("entryRecord", 0), ("month", 0)));
        // The events list (class 0xE2) shows December 20, a free day whose flags are not all set, with one notice.
        p.Write(Main + 0x810, [1]).WritePtr(Main + 0x908, Main + 0xA00)
            .Write(Main + 0xA00, [12, 20]).WriteU32(Main + 0xA04, 1).WritePtr(Main + 0xA08, Main + 0xB00).WriteU32(Main + 0xA10, 1)
            .Write(Main + 0xB00, [1, 0, 0]);
        // The day record's type 1 marks a free day, and extraRows 2 is the number of rows such a
        // day adds.
        var calendar = new CalendarRule(
            F(("selected", 0x10), ("selectedBits", 1), ("events", 0xE2), ("eventsDay", 8), ("dayMonth", 0), ("dayDay", 1),
                ("eventCount", 4), ("eventMax", 4), ("dayRecord", 8), ("eventEntries", 0x10), ("eventStride", 8),
                ("recordDayType", 0), ("freeDay", 1), ("recordFlags", 1), ("recordWeekday", 2), ("extraRows", 2)),
            At(0x240), At(0x200), At(0x250), [], new Dictionary<int, (MsgRef, MsgRef)>(), [],
            new Dictionary<string, MsgRef> { ["notices"] = new(0, 1), ["noticeDescriptions"] = new(0, 1), ["eventsHeading"] = new(0, 2) });
        var none = F();
        // Every menu part the events list does not reach is zero, empty or unused.
        var layout = new MenuLayout
        {
            LayerRoot = At(0), LayerCount = 1, HeadStride = 8, NodeObjectOffset = 0, UiText = At(0x10000), TutorialText = At(0),
            SceneText = At(0), SceneTextScan = 0x20, TutorialRecords = At(0), Tutorials = none, SaveRecords = At(0), Saves = none,
            Autosaves = [], StatusText = new Dictionary<int, MsgRef>(), BattleStatuses = [], ChapterMonths = [], ScenarioTitles = [],
            List = F(("cursor", 0x20)), Texts = new Dictionary<string, MsgRef>(), Classes = [],
            Personal = personal, Calendar = calendar,
        };
        // Writes the list cursor at widget 0x800 plus the cursor field 0x20, then rebuilds the
        // context, so each call reads the new row.
        MenuView? Row(int row)
        {
            p.WriteU32(Main + 0x820, (uint)row);
            var ctx = new MenuContext(new GuestMemory(p, 0), Main, layout, [new UiWidget(0, Main + 0x800, 0xE1), new UiWidget(0, Main + 0x900, 0xE2)], null!);
            return CalendarView.EventsList(ctx, new UiWidget(0, Main + 0x800, 0xE1), null!);
        }

        // December comes before January in the school year: a heading row, two extra rows, then the notice.
        Assert.Equal("Festival", Row(3)?.Item);
        // Row 0 is the heading and rows 1 and 2 are the extra rows, so only row 3 maps to the
        // notice and row 1 gives no view.
        Assert.Null(Row(1));
    }

    [Fact]
    public void AttackersAnswerOnAnEmptySquareInRange()
    {
        // Unit 0 is selected, square (1, 1) is marked in range, and the Bandit's planned target is
        // that same empty square.
        var w = new BattleWorld().Unit(0, 0, 0, 0, 30, 30).Unit(1, 1, 3, 0, 20, 20, name: "Bandit");
        w.Select(0);
        w.Cell("range", 1, 1, 3);
        w.Threat(1, 1, 1);
        var said = new List<string>();
        var threat = new ThreatReader(said.Add);
        var s = new BattleSnapshot(1, 0, 1, 1, false, 8, 8);
        // Nothing is said until SettlePolls updates have passed with the cursor at (1, 1).
        for (var i = 0; i < ThreatReader.SettlePolls; i++) threat.Update(w.Ctx, s);
        Assert.Equal("Attackable by 1: Bandit, 4, 1.", Assert.Single(said));
    }

    [Fact]
    public void AFarZEdgePositionHasNoArea()
    {
        // Two by two cells of size 10; row 1 (x from 10) starts with area 7.
        var map = new MapPlaces([], new byte[] { 5, 6, 7, 8 }, 2, 10, 0);
        // x 10 falls in row 1, and z 0 in its first cell, which is index 1 × 2 + 0 = 2 of the
        // bytes, area 7.
        Assert.Equal(7, map.Area(10, 0));
        // z 25 lies past the last cell edge at 2 × 10 = 20, so there is no area.
        Assert.Equal(MapPlaces.NoArea, map.Area(0, 25));
    }
}
