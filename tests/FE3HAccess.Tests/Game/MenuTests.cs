/*
 * Exercises menu reading on a FakeProcess. WriteTables, Widgets and Saves write message tables, a
 * layer-0 widget chain and save records at the addresses the Layout JSON names relative to Main.
 * Poll then runs MenuReader.Poll a few times, collecting what it says into a list. Each test
 * writes memory first and polls afterwards, since the reader reads only what is there at each
 * poll. Layout can leave out one text key or swap the popup's texts, so load failures can be
 * checked for their names. GameText.Msg and MonasteryStatus.Panel are also called directly.
 */
using System.Text;
using System.Text.Json;
using FE3HAccess.Game;
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Game;

/// <summary>
/// Menu screens as the program drives them: widgets on a fake layer list, their records and the
/// message tables where the layout says, MenuReader.Poll until the view settles.
/// </summary>
public class MenuTests
{
    /// <summary>
    /// Base of the main image. Layout's bases (0x100 layer root, 0x1000 tables, 0x3000 save
    /// records) and the class values are offsets that are added to it.
    /// </summary>
    private const ulong Main = 0x100000;
    /// <summary>
    /// These equal the "class" values in Layout's classes list, and Widgets stores Main plus one of
    /// them as each object's first qword.
    /// </summary>
    private const ulong SaveClass = 0x5000, YesNoClass = 0x5100, PopupClass = 0x5200;

    // Table 0: the menus' words; table 1: the scenario titles.
    private static readonly string[][] Tables =
    [
        ["Autosave", "File", "No data", "Prologue", "Chapter", "Cleared", "Normal", "Hard", "Classic", "Month",
         "Day", "April", "May", "Log", "Main story", "Side story", "Part I", "Part II", "White Clouds",
         "Black Eagles", "Cindered Shadows", "Side title", "A battle", "Free time", "Save list", "Item", "Total",
         "Price", "gold"],
        ["The Master Tactician"],
    ];

    /// <summary>
    /// Keys of the layout's "text" object; Layout maps each to a row of table 0.
    /// </summary>
    private static readonly string[] TextNames = ["autosave", "file", "noData", "prologue", "chapter", "cleared",
        "difficultyBase", "modeBase", "month", "day", "monthNameBase", "log", "mainStory", "sideStory", "partOne",
        "partTwo", "whiteClouds", "routeBase", "cinderedShadows", "sideTitleBase", "battleNameBase"];

    /// <summary>
    /// monthNameBase is pinned to row 11 ("April") and routeBase to row 19 ("Black Eagles"),
    /// because Word has no entry for them and would give "A battle". Every other key goes through
    /// Word to its row. For example, "noData" gives "No data", which is row 2.
    /// </summary>
    private static string Layout(string? without = null, string popupTexts = """{"total":[0,26],"price":[0,27],"gold":[0,28]}""")
    {
        var texts = string.Join(",", TextNames.Where(n => n != without)
            .Select(n => $"\"{n}\":[0,{(n == "monthNameBase" ? 11 : n == "routeBase" ? 19 : Array.IndexOf(Tables[0], Word(n)))}]"));
        // saves.records has one offset, so the pointer Saves writes at Main+0x3000 is followed to
        // the records. recordSize 0x40 puts slot 1 at records+0x40.
        return $$"""
        {
          "layerRoot": {"base":"0x100","offsets":[]}, "layerCount":1, "headStride":"0x8", "nodeObjectOffset":"0x8",
          "settlePolls":2, "forgetPolls":3,
          "uiText": {"base":"0x1000","offsets":[]}, "tutorialText": {"base":"0x1000","offsets":[]},
          "sceneText": {"base":"0x1000","offsets":[]}, "sceneTextScan":"0x20",
          "tutorials": {"records": {"base":"0x2000","offsets":[]}, "headerBack":"0x0", "magic":"0x0", "pageSlots":"0x1", "pageTextBase":"0x0"},
          "saves": {"records": {"base":"0x3000","offsets":["0x0"]}, "recordSize":"0x40", "status":"0x0", "seconds":"0x4",
            "house":"0x8", "chapter":"0x9", "day":"0xa", "scenario":"0xb", "difficulty":"0xc", "mode":"0xd",
            "name":"0x10", "nameBytes":"0x20", "sideFirst":"0x14", "sideHouse":"0x9", "emptyStatus":"0x0", "noDay":"0xff",
            "partTwoFrom":"0xc", "tabClass":"0x7777", "tabField":"0x0", "titleTable":"0x1",
            "autosaves":[0], "statusText":{"1":[0,23]}, "battleStatuses":[2], "chapterMonths":[0,1], "scenarioTitles":[0]},
          "list": {"active":"0x8","cursor":"0xc","column":"0x10","count":"0x14","idCount":"0x18","ids":"0x20"},
          "text": { {{texts}} },
          "classes": [
            {"class":"0x5000", "kind":"saveList", "title":[0,24]},
            {"class":"0x5100", "kind":"yesNo", "question":"0x40", "choice":"0x80", "choiceStride":"0x10", "cursor":"0xc", "count":"0x14"},
            {"class":"0x5200", "kind":"itemPopup", "title":[0,25], "itemAt":"0x8", "nameAt":"0x10", "descriptionAt":"0x18",
              "totalAt":"0x20", "starsAt":"0x24", "priceAt":"0x28", "texts": {{popupTexts}} }
          ]
        }
        """;

        // Any key not listed, such as battleNameBase, falls to "A battle" (row 22).
        static string Word(string n) => n switch
        {
            "autosave" => "Autosave", "file" => "File", "noData" => "No data", "prologue" => "Prologue",
            "chapter" => "Chapter", "cleared" => "Cleared", "difficultyBase" => "Normal", "modeBase" => "Classic",
            "month" => "Month", "day" => "Day", "log" => "Log", "mainStory" => "Main story", "sideStory" => "Side story",
            "partOne" => "Part I", "partTwo" => "Part II", "whiteClouds" => "White Clouds",
            "cinderedShadows" => "Cindered Shadows", "sideTitleBase" => "Side title", _ => "A battle",
        };
    }

    private static MenuLayout Parse(string json) => MenuLayout.Parse(JsonDocument.Parse(json).RootElement);

    /// Tables as GameText.Msg reads them: [count][offsets], each table [rows][columns][cell offsets][strings].
    private static void WriteTables(FakeProcess p, ulong at, string[][] tables, int columns = 1)
    {
        p.WriteU32(at, (uint)tables.Length);
        ulong t = at + 0x100;
        for (int i = 0; i < tables.Length; i++)
        {
            p.WriteU32(at + 4 + (ulong)i * 4, (uint)(t - at));
            // The row count is cells divided by columns, so cells that do not fill a whole row are
            // left out of the count.
            p.WriteU32(t, (uint)(tables[i].Length / columns)).WriteU32(t + 4, (uint)columns);
            ulong s = 8 + (ulong)tables[i].Length * 4;
            for (int k = 0; k < tables[i].Length; k++)
            {
                p.WriteU32(t + 8 + (ulong)k * 4, (uint)s).WriteUtf8(t + s, tables[i][k]);
                s += (ulong)Encoding.UTF8.GetByteCount(tables[i][k]) + 1;
            }
            // Rounds the table size up to 16 so the next table starts aligned; for example, s =
            // 0x7D moves t by 0x80.
            t += (s + 0xF) & ~0xFUL;
        }
    }

    /// The widgets on layer 0, in order: each node [next][object], each object's first qword its class.
    private static void Widgets(FakeProcess p, params (ulong Address, ulong Class)[] widgets)
    {
        // The layer root at Main+0x100 (layerRoot base 0x100, no offsets) points to the first
        // node. Nodes lie 0x20 apart, with the object at node+8 as nodeObjectOffset says.
        ulong node = 0x200000;
        p.WritePtr(Main + 0x100, node);
        for (int i = 0; i < widgets.Length; i++, node += 0x20)
        {
            // The last node's next pointer is 0, which ends the chain.
            p.WritePtr(node, i + 1 < widgets.Length ? node + 0x20 : 0).WritePtr(node + 8, widgets[i].Address);
            p.WriteU64(widgets[i].Address, Main + widgets[i].Class);
        }
    }

    /// A save list at 0x300000 with slots 0 (the autosave, empty) and 1, the cursor on slot 1.
    private static FakeProcess Saves()
    {
        var p = new FakeProcess();
        WriteTables(p, Main + 0x1000, Tables);
        const ulong list = 0x300000, records = 0x400000;
        // The list object has active byte 1 at +8, cursor 1 at +0xC, idCount 2 at +0x18, and ids 0
        // and 1 at +0x20.
        p.Write(list + 8, [1]).WriteU32(list + 0xC, 1).WriteU16(list + 0x18, 2).WriteU16(list + 0x20, 0).WriteU16(list + 0x22, 1);
        p.WritePtr(Main + 0x3000, records);
        ulong slot = records + 0x40;
        // Slot 0 stays all zero, so its status equals emptyStatus. Slot 1 gives SlotWords as
        // follows. Status 1 maps to row 23, "Free time". 3725 seconds is 1:02:05, spoken "1:02".
        // Difficulty 1 is difficultyBase 6 + 1, "Hard". Mode 0 is "Classic". Chapter 1 is below
        // partTwoFrom 0xc, so it reads "Part I". chapterMonths maps it to month 1, row 11 + 1,
        // "May".
        p.Write(slot, [1]).WriteU32(slot + 4, 3725).Write(slot + 8, [0, 1, 15, 0, 1, 0]).WriteUtf8(slot + 0x10, "Byleth");
        return p;
    }

    /// <summary>
    /// Three polls by default, one more than the layout's settlePolls of 2, so a screen that holds
    /// still is spoken within the run.
    /// </summary>
    private static List<string> Poll(FakeProcess p, MenuLayout l, int polls = 3)
    {
        var said = new List<string>();
        var reader = new MenuReader(l, null!, said.Add);
        var mem = new GuestMemory(p, 0);
        for (int i = 0; i < polls; i++) reader.Poll(mem, Main);
        return said;
    }

    private const string SlotWords =
        "Chapter 1, The Master Tactician, White Clouds, Part I. Free time. May 15. Hard, Classic. 1:02. Byleth";

    [Fact]
    public void SaveListSpeaksTheSlotAtTheCursorOnceItSettles()
    {
        var p = Saves();
        Widgets(p, (0x300000, SaveClass));
        // "2 of 2" is the cursor at index 1 of idCount 2.
        Assert.Equal(["Save list. File 1, 2 of 2. " + SlotWords], Poll(p, Parse(Layout())));
    }

    [Fact]
    public void YesNoOverTheSaveListSpeaksTheAnswerAndTheSlotAsked()
    {
        var p = Saves();
        const ulong ask = 0x310000;
        // The question is at +0x40 and the choices at +0x80 and +0x90, one choiceStride apart.
        // Cursor 0 picks "Yes" of count 2.
        p.WriteUtf8(ask + 0x40, "Overwrite this file?").WriteUtf8(ask + 0x80, "Yes").WriteUtf8(ask + 0x90, "No")
            .WriteU32(ask + 0xC, 0).WriteU32(ask + 0x14, 2);
        // The yes/no box follows the save list in the chain, and the spoken line adds the slot
        // under the list's cursor after the answer.
        Widgets(p, (0x300000, SaveClass), (ask, YesNoClass));
        Assert.Equal(["Overwrite this file? Yes. File 1. " + SlotWords], Poll(p, Parse(Layout())));
    }

    [Fact]
    public void ItemPopupSpeaksItsBox()
    {
        var p = new FakeProcess();
        WriteTables(p, Main + 0x1000, Tables);
        const ulong box = 0x320000;
        // The name and description are reached through pointers at +0x10 and +0x18. The total,
        // stars and price are read in place at +0x20, +0x24 and +0x28.
        p.WritePtr(box + 0x10, 0x330000).WriteUtf8(0x330000, "Vulnerary")
            .WritePtr(box + 0x18, 0x330100).WriteUtf8(0x330100, "Restores 10 HP.")
            .WriteU32(box + 0x20, 3).WriteU32(box + 0x24, 1).WriteU32(box + 0x28, 200);
        Widgets(p, (box, PopupClass));
        Assert.Equal(["Item. Vulnerary, 2 stars, Total 3. Price 200 gold. Restores 10 HP."], Poll(p, Parse(Layout())));
    }

    [Fact]
    public void TheMonasteryStatusWithNothingReadAndNoSectionIsNoPanel()
    {
        var ctx = new MenuContext(new GuestMemory(new FakeProcess(), 0), Main, Parse(Layout()), [], null!);
        // Memory is empty, the status layout is all zeros and the section name is empty, so no
        // panel is built.
        Assert.Null(MonasteryStatus.Panel(ctx, new WalkStatusLayout(0, 0, 0, 0, 0, 0, 0, new MsgRef(0, 0)), ""));
    }

    [Theory]
    [InlineData("noData", null, "menus.text needs 'noData'")]
    [InlineData(null, """{"total":[0,26],"price":[0,27]}""", "menus.classes[2].texts needs 'gold'")]
    public void AMissingTextFailsTheLoadWithItsName(string? without, string? popupTexts, string message)
    {
        // The error names the layout path; classes[2] is the item popup, the third class entry.
        var e = Assert.Throws<FormatException>(() => popupTexts is null ? Parse(Layout(without)) : Parse(Layout(without, popupTexts)));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void MessageColumnsPickTheirCellAndStayInsideTheRow()
    {
        var p = new FakeProcess();
        // Two columns give rows ["a0","a1"] and ["b0","b1"].
        WriteTables(p, 0x1000, [["a0", "a1", "b0", "b1"]], columns: 2);
        var mem = new GuestMemory(p, 0);
        Assert.Equal("b1", GameText.Msg(mem, 0x1000, 0, 1, 1));
        // The call without a column index returns "a1", the second cell in table order.
        Assert.Equal("a1", GameText.Msg(mem, 0x1000, 0, 1));
        // Column 2 of a two-column row and row 2 of a two-row table both give null rather than a
        // neighbouring cell.
        Assert.Null(GameText.Msg(mem, 0x1000, 0, 0, 2));
        Assert.Null(GameText.Msg(mem, 0x1000, 0, 2, 0));
    }
}
