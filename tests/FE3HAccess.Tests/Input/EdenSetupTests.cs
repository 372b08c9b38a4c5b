/*
 * Checks EdenSetup, which rewrites an Eden ini file so that player 1 plays from the keyboard, and
 * EdenKeyMap, which reads the key map back from that file. Each test writes Config to a temporary
 * file first and deletes it in Dispose.
 */
using FE3HAccess.Eden;
using FE3HAccess.Input;
using Xunit;

namespace FE3HAccess.Tests.Input;

public class EdenSetupTests : IDisposable
{
    /// <summary>
    /// A GUID in the name gives each test instance its own file, so tests running side by side
    /// never share one.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "fe3h-qt-" + Guid.NewGuid().ToString("N") + ".ini");

    /// <summary>
    /// The "\\" yields a single backslash, so the first key is player_0_button_a\default. The
    /// controller binding on player_0 is what setup has to replace, and the [UI] section must
    /// survive the rewrite.
    /// </summary>
    private const string Config =
        "[Controls]\n" +
        "player_0_button_a\\default=false\n" +
        "player_0_button_a=\"engine:sdl,port:0,guid:0300,button:1\"\n" +
        "player_1_button_a=\"engine:keyboard,code:67,toggle:0\"\n" +
        "\n" +
        "[UI]\n" +
        "theme=default\n";

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void SetupPutsPlayerOneOnTheKeyboardAndTheKeyMapReadsIt()
    {
        File.WriteAllText(_path, Config);
        // Bound to a controller, player 1's A has no key.
        Assert.Equal(0, EdenKeyMap.Load(_path).Button(SwitchButton.A));
        var said = new List<string>();
        // Run returns 0 on success and reports through the callback; one of the reported lines
        // names the file it changed.
        Assert.Equal(0, EdenSetup.Run(_path, false, said.Add));
        Assert.Contains(said, l => l.Contains(_path));

        var text = File.ReadAllText(_path);
        Assert.Contains("player_1_button_a=\"engine:keyboard,code:67,toggle:0\"\n", text);
        // The rewrite keeps the section that follows [Controls], in place and at the end of the
        // file.
        Assert.EndsWith("\n[UI]\ntheme=default\n", text);
        var map = EdenKeyMap.Load(_path);
        Assert.Equal('C', map.Button(SwitchButton.A));
        Assert.Equal(0x25, map.Button(SwitchButton.Left));
        Assert.Equal(new EdenKeyMap.Stick('W', 'A', 'S', 'D', 0x10), map.LeftStick);
        Assert.Equal(new EdenKeyMap.Stick('I', 'J', 'K', 'L', 0), map.RightStick);
    }

    [Fact]
    public void SetupStopsWhileEdenRuns()
    {
        File.WriteAllText(_path, Config);
        // Run is passed true here and returns 1 without touching the file: the text stays byte for
        // byte as written.
        Assert.Equal(1, EdenSetup.Run(_path, true, _ => { }));
        Assert.Equal(Config, File.ReadAllText(_path));
    }
}
