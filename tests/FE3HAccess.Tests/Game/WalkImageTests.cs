/*
 * Runs the walk readers from the shipped layout against a real separate process. On copies the
 * repository's .mem scripts into a temp folder and writes run.mem, which includes one image plus
 * any extra lines. It then starts the process, takes the arena address from its first output line,
 * and hands a GuestMemory over that process to the test. View, Ctx and Reader build the same
 * objects the app builds for the walk, and each test checks one spoken or sounded result. The
 * shared collection keeps these tests from running at the same time.
 */
using FE3HAccess.Game;
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Game;

// The walk's jobs through the shipped layout, over the Eden stand-in's walk and fishing images
// (stubs/build/eden, LD_LIBRARY_PATH=stubs/build), read as App.Walk.cs reads them.
[Collection("eden")]
public class WalkImageTests
{
    private const ulong Main = 0x8000_0000;
    private static readonly GameLayout Shipped = GameLayout.Load(Path.Combine(AppContext.BaseDirectory, "layouts", "fe3h-1.2.0-us.json"));

    // The image (with further lines after it) loaded in the stand-in, its memory handed to read.
    private static void On(string image, Action<GuestMemory> read, string more = "")
    {
        var dir = Directory.CreateTempSubdirectory("eden").FullName;
        foreach (var f in Directory.GetFiles(Path.Combine(EdenStandIn.Repo(), "stubs", "eden"), "*.mem")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(dir, "run.mem"), $"include {image}\n{more}\n");
        var eden = EdenStandIn.Start(Path.Combine(dir, "run.mem"));
        try
        {
            // The first output line carries the arena address, which becomes the GuestMemory's
            // base.
            ulong arena = EdenStandIn.Arena(eden.StandardOutput.ReadLine()!);
            using var proc = WindowsProcessMemory.Open(eden.Id);
            read(new GuestMemory(proc, arena));
        }
        finally
        {
            // The process is killed and waited for before the folder is deleted, so its files are
            // no longer open.
            eden.Kill();
            eden.WaitForExit();
            eden.Dispose();
            Directory.Delete(dir, true);
        }
    }

    private static WalkReader Reader() => new(Shipped.Walk!, Shipped.Battle!, Shipped.Menus!.UiText);

    /// <summary>
    /// The menu context reads the UI layers afresh on each call.
    /// </summary>
    private static MenuContext Ctx(GuestMemory mem) =>
        new(mem, Main, Shipped.Menus!, UiLayers.Read(mem, Main, Shipped.Menus!), Shipped.Dialogue!) { Battle = Shipped.Battle };

    // The walk's view with its people and items, as App.View builds it.
    private static WalkView View(GuestMemory mem)
    {
        var r = Reader();
        var s = r.Snapshot(mem, Main)!;
        // Each item id is named through ItemBox.Name with a context built for that call.
        var spots = r.Spots(mem, Main, s, id => ItemBox.Name(Ctx(mem), id))!;
        return new WalkView(s, r.Passable(mem, Main, s)!, r.Places(mem, Main, s), Shipped.Walk!.CellSize)
        {
            People = r.People(mem, Main, s),
            Items = [.. r.Items(mem, Main, spots).Concat(r.RandomItems(mem, Main, s))],
        };
    }

    [Fact]
    public void APersonWhoTalksMakesTheirSound() =>
        On("walk.mem", mem => Assert.Equal(700, Assert.Single(SpotTurns.PeopleOf(View(mem))).X));

    [Fact]
    public void TheItemsOnTheGroundAreListed() =>
        On("walk.mem", mem => Assert.Equal(["Vulnerary", "Item"], WalkNavigator.ItemsHere(View(mem)).Select(p => p.Name)));

    [Fact]
    public void TheSpotsSeedTheWallGrid() =>
        On("walk.mem", mem => Assert.Equal([(800f, 0f, 800f)], Reader().Seeds(mem, Main, 1)));

    [Fact]
    public void PushingIntoAWallBumps() => On("walk.mem", mem =>
    {
        var (forward, right) = Reader().MoveStick(mem, Main)!.Value;
        var bump = new Bump();
        // Bump receives the stick's length at times 0, 200 and 400; the test needs only one of
        // them to play.
        Assert.Contains(new long[] { 0, 200, 400 }, t => bump.Update(Math.Sqrt(forward * forward + right * right), 500, 500, t).Play);
    }, "0x200170020 i32 32767");

    [Fact]
    public void TheStatusKeySaysTheDate() =>
        On("walk.mem", mem => Assert.Contains("7/15", MonasteryStatus.Words(Ctx(mem), Shipped.Walk!.Status!, "")));

    [Fact]
    public void TheWalkPanelOpensOnTheDate() =>
        On("walk.mem", mem => Assert.Equal("7/15", MonasteryStatus.Panel(Ctx(mem), Shipped.Walk!.Status!, "")!.Buffers[0].Heading));

    [Fact]
    public void ABiteSaysItsFish() =>
        On("fishing.mem", mem => Assert.Equal("Bite: a large red fish.", FishColour.Word(mem, Main, Shipped.Walk!.Fishing!.Colour!)));
}
