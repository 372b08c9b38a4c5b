using System.Collections.Concurrent;
using System.Diagnostics;
using FE3HAccess.Core;
using FE3HAccess.Game;
using FE3HAccess.Input;
using FE3HAccess.Voice;
using Xunit;

namespace FE3HAccess.Tests;

// The main loop as Program runs it, over the stand-ins (LD_LIBRARY_PATH=stubs/build): Eden is
// stubs/build/eden on stubs/eden/start.mem, keys come through the remote.
[Collection("eden")]
public sealed class AppTests : IDisposable
{
    private const string Code = "FD7BBFA9FD0300911F2003D5000080521F2003D51F2003D5FD7BC1A8C0035FD6";

    private readonly string _dir = Directory.CreateTempSubdirectory("app").FullName;
    private string Ini => Path.Combine(_dir, "fe3h-access.ini");

    private sealed class Heard : ISpeechOutput
    {
        internal readonly ConcurrentQueue<string> Lines = new();
        public void Output(string text, bool interrupt) => Lines.Enqueue(text);
    }

    private static GameLayout Layout(string code, string more = "") => GameLayout.Parse($$"""
        { "version": "test",
          "codeChecks": [ { "textOffset": "0x0", "bytes": "{{code}}" } ],
          "relocChecks": [ { "offset": "0x1000", "addend": "0x800" }, { "offset": "0x1008", "addend": "0x40" } ]{{more}} }
        """);

    public void Dispose() => Directory.Delete(_dir, true);

    // Runs the app until the remote's Ctrl+Shift+Q; act drives it meanwhile.
    private (List<string> Said, Settings Settings) Run(string edenProcess, GameLayout layout, Action<RemoteControl, Func<string, bool>> act)
    {
        var settings = Settings.LoadOrCreate(Ini);
        settings.Set("eden_process", edenProcess);
        var heard = new Heard();
        var remote = new RemoteControl();
        using (var speech = new Speech(heard))
        using (var app = new App(settings, layout, speech, remote, Ini, _ => { }))
        {
            var run = new Thread(app.Run);
            run.Start();
            bool Said(string line) => SpinWait.SpinUntil(() => heard.Lines.Contains(line), 5000);
            act(remote, Said);
            remote.Handle("on");
            foreach (var vk in new[] { "11", "10", "51" }) remote.Handle($"vk {vk} 1");
            Assert.True(run.Join(5000), "the quit key ends Run");
            app.ReleaseKeys();
        }
        return ([.. heard.Lines], settings);
    }

    // A key pressed and let go through the remote, each held over a few polls.
    private static void Press(RemoteControl remote, int vk)
    {
        remote.Handle($"vk {vk:X} 1");
        Thread.Sleep(120);
        remote.Handle($"vk {vk:X} 0");
        Thread.Sleep(120);
    }

    // The Eden stand-in under a name of its own, so that no other Eden on the machine is found.
    private static readonly string EdenName = $"eden{Environment.ProcessId % 100000}";

    private Process StartEden(string image)
    {
        var exe = Path.Combine(_dir, EdenName);
        if (!File.Exists(exe)) File.Copy(Path.Combine(EdenStandIn.Repo(), "stubs", "build", "eden"), exe);
        return EdenStandIn.Start(image, exe);
    }

    // Runs the app through the shipped layout, or the one given, on an image (stubs/eden's, or a path);
    // gives its log, which holds what is spoken while the remote holds control.
    private string Logged(string image, Action<RemoteControl, Func<string, bool>> act, GameLayout? layout = null)
    {
        var log = Path.Combine(_dir, "log.txt");
        Log.Init(log);
        using var eden = StartEden(Path.Combine(EdenStandIn.Repo(), "stubs", "eden", image));
        try
        {
            Run(EdenName, layout ?? GameLayout.Load(Path.Combine(EdenStandIn.Repo(), "layouts", "fe3h-1.2.0-us.json")), act);
        }
        finally
        {
            Log.Init(null);
            eden.Kill();
        }
        return File.ReadAllText(log);
    }

    [Fact]
    public void AttachingSaysEachOutcomeOnceAsItChanges()
    {
        // Eden started on an image without the game, then given the game.
        var image = Path.Combine(_dir, "eden.mem");
        File.WriteAllText(image, "");
        Process? eden = null;
        try
        {
            var (said, _) = Run(EdenName, Layout(Code), (_, said) =>
            {
                Assert.True(said("Eden is not running."));
                eden = StartEden(image);
                Assert.True(said("The game isn't running yet."));
                File.Copy(Path.Combine(EdenStandIn.Repo(), "stubs", "eden", "start.mem"), image, true);
                Assert.True(said("Game found."));
            });
            Assert.Equal(["Eden is not running.", "The game isn't running yet.", "Game found.", "Remote control on."], said);
            Run(EdenName, Layout(Code.Replace("FD7B", "0000")), (_, said) =>
                Assert.True(said("This game build doesn't match the layout test.")));
        }
        finally
        {
            eden?.Kill();
            eden?.Dispose();
        }
    }

    // The stand-in's menu images, read through the shipped layout; eden runs under its own name.
    [Theory]
    [InlineData("yesno.mem", "Sell the Vulnerary to the merchant for 150 gold? It can't be bought back. No")]
    [InlineData("board.mem", "Monastery news. Bulletin board. Quests, Expand, 1 of 2")]
    [InlineData("advice.mem", "Letters. Advice box. I can never find the words when I talk to my classmates. What should I do? Give it time. 2 of 3")]
    [InlineData("tea.mem", "Tell me about yourself, Teaching, Your favorite food. 2 of 3")]
    [InlineData("icons.mem", "Seteth, Training, 1 of 1")]
    [InlineData("abilities.mem", "Seteth, Wyvern Lord, level 20. Guidance, Personal, 1 of 10. Adjacent allies gain hit plus 10.")]
    public void AMenuImageSpeaksItsScreen(string image, string line)
    {
        using var eden = StartEden(Path.Combine(EdenStandIn.Repo(), "stubs", "eden", image));
        try
        {
            eden.StandardOutput.ReadLine();
            Run(EdenName, GameLayout.Load(Path.Combine(EdenStandIn.Repo(), "layouts", "fe3h-1.2.0-us.json")), (_, said) => Assert.True(said(line)));
        }
        finally
        {
            eden.Kill();
        }
    }

    // The chosen bit and the shown text both written: the list is open and Ctrl+Right reads the text.
    [Fact]
    public void TheCalendarsChosenEventReadsTheTextItsWindowShows()
    {
        var log = Logged("calendar.mem", (remote, said) =>
        {
            Assert.True(said("Events. 7/15. Knights' training, 1 of 1"));
            remote.Handle("on");
            remote.Handle("vk 11 1");
            Press(remote, 0x27);
        });
        Assert.Contains("App: Knights' training. Join the knights at the training grounds", log);
    }

    [Fact]
    public void TheStatusKeyOnAWalkWithNothingToSayIsSilent()
    {
        var log = Logged("walk.mem", (remote, said) =>
        {
            Assert.True(said("Game found."));
            remote.Handle("on");
            // ', a few times, the walk being up from the poll after the game is found.
            for (int i = 0; i < 3; i++) Press(remote, 0xDE);
        });
        Assert.DoesNotContain("poll failed", log);
    }

    [Fact]
    public void PushingTheStickEndsAnAutoWalk()
    {
        var log = Logged("walk.mem", (remote, said) =>
        {
            Assert.True(said("Game found."));
            remote.Handle("on");
            // ] picks a place; the left stick held up, then Backspace walks to it.
            Thread.Sleep(300);
            Press(remote, 0xDD);
            remote.Handle("pad 0 0 0 0 32767 0 0");
            Thread.Sleep(300);
            Press(remote, 0x08);
            Thread.Sleep(300);
        });
        Assert.Matches(@"(?s)App: Walking to Marketplace.*App: Walk cancelled\.", log);
    }

    private const string Movies = """
        , "movies": { "player": { "base": "0x20000", "offsets": ["0x0"] }, "id": "0x0", "none": 65535,
          "path": "0x10", "pathBytes": 64, "playing": "0x8", "clock": "0x60", "clockPerSecond": 1000 }
        """;

    [Fact]
    public void SceneLinesThatPassWhileTheyAreOffStayUnspoken()
    {
        var scenes = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "scenes")).FullName;
        File.WriteAllText(Path.Combine(scenes, "test01.txt"), "00:02.00 Two.\n00:04.00 Four.\n00:06.00 Six.\n00:08.00 Eight.\n");
        // The clip at a moment: the player object at 0x300000000, playing movies/test01.webm.
        var image = Path.Combine(_dir, "eden.mem");
        void At(int ms)
        {
            File.WriteAllText(image, File.ReadAllText(Path.Combine(EdenStandIn.Repo(), "stubs", "eden", "start.mem"))
                + $"main+0x20000 ptr 0x300000000\n0x300000008 u64 1\n0x300000010 utf8 \"movies/test01.webm\"\n0x300000060 u32 {ms}\n");
            Thread.Sleep(300);
        }
        // Ctrl+Shift+H.
        void Flip(RemoteControl remote)
        {
            remote.Handle("vk 11 1");
            remote.Handle("vk 10 1");
            Press(remote, 'H');
            remote.Handle("vk 10 0");
            remote.Handle("vk 11 0");
        }
        At(3000);
        string spoken;
        try
        {
            // Spoken while the remote holds control: heard in the log.
            spoken = Logged(image, (remote, said) =>
            {
                Assert.True(said("Two."));
                remote.Handle("on");
                Flip(remote);
                At(7200);
                Flip(remote);
                At(8500);
            }, Layout(Code, Movies));
        }
        finally
        {
            Directory.Delete(scenes, true);
        }
        Assert.Contains("App: Scene descriptions on.", spoken);
        Assert.Contains("App: Eight.", spoken);
        Assert.DoesNotContain("Four.", spoken);
        Assert.DoesNotContain("Six.", spoken);
    }

    [Fact]
    public void TheGuideSpeaksBehindTheSquareTheCursorMovesTo()
    {
        var image = Path.Combine(_dir, "eden.mem");
        void Cursor(int x, int y)
        {
            File.WriteAllText(image, $"include {Path.Combine(EdenStandIn.Repo(), "stubs", "eden", "battle.mem")}\n0x200003000 i32 {x}\n0x200003004 i32 {y}\n");
            Thread.Sleep(300);
        }
        Cursor(1, 2);
        var log = Logged(image, (remote, said) =>
        {
            Assert.True(said("Player Phase. Turn 1"));
            remote.Handle("on");
            // P twice: guidance toward the Bandit at (6, 3); then the cursor a square down, level with it.
            Press(remote, 'P');
            Press(remote, 'P');
            Cursor(1, 3);
        });
        Assert.Matches(@"(?s)App: Plain\. 2, 4\n.*App: 5 right  \(queued\)", log);
    }

    [Fact]
    public void TheModMenuSavesAndAppliesAChange()
    {
        var (said, settings) = Run("no-such-eden", Layout(Code), (remote, _) =>
        {
            remote.Handle("on");
            // F1, Enter on the first tab (the sounds), Left on its first row: the beacon 10 lower.
            foreach (var vk in new[] { 0x70, 0x0D, 0x25 }) Press(remote, vk);
        });
        Assert.Equal(90, settings.BeaconVolume);
        Assert.Contains("beacon_volume = 90", File.ReadAllText(Ini));
        Assert.Equal(90, Settings.LoadOrCreate(Ini).BeaconVolume);
    }

    [Fact]
    public void OTwiceTurnsTheDialogueOffAndSavesIt()
    {
        var (_, settings) = Run("no-such-eden", Layout(Code), (remote, _) =>
        {
            remote.Handle("on");
            Press(remote, 'O');
            Press(remote, 'O');
        });
        Assert.False(settings.Dialogue);
        Assert.False(Settings.LoadOrCreate(Ini).Dialogue);
    }
}
