namespace FE3HAccess.Eden;

/// <summary>
/// The keyboard keys Eden's player 1 uses for each console button and stick way, as Windows
/// virtual keys (0 = no key). Read from Eden's input settings (qt-config.ini, [Controls]), the
/// file --setup-eden writes; what the file lacks keeps the keys setup writes.
/// </summary>
internal sealed class EdenKeyMap
{
    /// <summary>A stick's four ways, and the key that makes a push half as far (0 = none).</summary>
    internal readonly record struct Stick(int Up, int Left, int Down, int Right, int Modifier);

    // Each button's name in Eden's settings: player_0_button_NAME.
    internal static readonly (SwitchButton Button, string Name)[] ButtonNames =
    [
        (SwitchButton.A, "a"), (SwitchButton.B, "b"), (SwitchButton.X, "x"), (SwitchButton.Y, "y"),
        (SwitchButton.LStick, "lstick"), (SwitchButton.RStick, "rstick"),
        (SwitchButton.L, "l"), (SwitchButton.R, "r"), (SwitchButton.ZL, "zl"), (SwitchButton.ZR, "zr"),
        (SwitchButton.Plus, "plus"), (SwitchButton.Minus, "minus"),
        (SwitchButton.Left, "dleft"), (SwitchButton.Up, "dup"), (SwitchButton.Right, "dright"), (SwitchButton.Down, "ddown"),
    ];

    /// <summary>
    /// The keys setup writes: none of them is one of the mod's own keys. A C, B X, X V, Y Z,
    /// the stick clicks F and G, L Q, R E, ZL R, ZR T, Plus M, Minus N, the d-pad the arrows;
    /// the left stick W A S D with Shift for a slow push, the right stick I J K L.
    /// </summary>
    internal static EdenKeyMap Default { get; } = new(
        new Dictionary<SwitchButton, int>
        {
            [SwitchButton.A] = 'C', [SwitchButton.B] = 'X', [SwitchButton.X] = 'V', [SwitchButton.Y] = 'Z',
            [SwitchButton.LStick] = 'F', [SwitchButton.RStick] = 'G',
            [SwitchButton.L] = 'Q', [SwitchButton.R] = 'E', [SwitchButton.ZL] = 'R', [SwitchButton.ZR] = 'T',
            [SwitchButton.Plus] = 'M', [SwitchButton.Minus] = 'N',
            [SwitchButton.Left] = 0x25, [SwitchButton.Up] = 0x26, [SwitchButton.Right] = 0x27, [SwitchButton.Down] = 0x28,
        },
        new Stick('W', 'A', 'S', 'D', 0x10),
        new Stick('I', 'J', 'K', 'L', 0));

    private readonly Dictionary<SwitchButton, int> _buttons;

    private EdenKeyMap(Dictionary<SwitchButton, int> buttons, Stick left, Stick right)
    {
        _buttons = buttons;
        LeftStick = left;
        RightStick = right;
    }

    internal int Button(SwitchButton b) => _buttons.GetValueOrDefault(b);
    internal Stick LeftStick { get; }
    internal Stick RightStick { get; }

    /// <summary>
    /// Eden's player 1 keys from its settings file. No file (or no path) gives the defaults; a
    /// binding to something other than the keyboard gives no key.
    /// </summary>
    internal static EdenKeyMap Load(string? configPath)
    {
        if (configPath == null || !File.Exists(configPath)) return Default;
        var values = ReadControls(File.ReadAllLines(configPath));
        var buttons = new Dictionary<SwitchButton, int>();
        foreach (var (button, name) in ButtonNames)
            buttons[button] = values.TryGetValue("player_0_button_" + name, out var v) ? KeyOf(Params(v)) : Default.Button(button);
        var left = values.TryGetValue("player_0_lstick", out var l) ? StickOf(l) : Default.LeftStick;
        var right = values.TryGetValue("player_0_rstick", out var r) ? StickOf(r) : Default.RightStick;
        return new EdenKeyMap(buttons, left, right);
    }

    /// <summary>
    /// The [Controls] lines for player 1 as this map holds them, each with its "\default=false"
    /// line so Eden reads the value instead of its own default.
    /// </summary>
    internal IEnumerable<(string Key, string Value)> Lines()
    {
        foreach (var (button, name) in ButtonNames)
        {
            yield return ($"player_0_button_{name}\\default", "false");
            yield return ($"player_0_button_{name}", Quote(Keyboard(Button(button))));
        }
        foreach (var (name, s) in new[] { ("lstick", LeftStick), ("rstick", RightStick) })
        {
            yield return ($"player_0_{name}\\default", "false");
            yield return ($"player_0_{name}", Quote(string.Join(",",
                "engine:analog_from_button",
                "up:" + Escape(Keyboard(s.Up)), "left:" + Escape(Keyboard(s.Left)),
                "modifier:" + Escape(Keyboard(s.Modifier)),
                "down:" + Escape(Keyboard(s.Down)), "right:" + Escape(Keyboard(s.Right)),
                "modifier_scale:0.500000")));
        }
    }

    // A keyboard binding: Eden keeps Qt's key code.
    private static string Keyboard(int vk) => $"engine:keyboard,code:{QtOf(vk)},toggle:0";

    private static string Quote(string s) => "\"" + s + "\"";

    // A binding inside another: its ':' ',' and '$' written as $0 $1 $2.
    private static string Escape(string s) => s.Replace("$", "$2").Replace(":", "$0").Replace(",", "$1");
    private static string Unescape(string s) => s.Replace("$0", ":").Replace("$1", ",").Replace("$2", "$");

    // The name=value lines of the [Controls] section, the values unquoted.
    private static Dictionary<string, string> ReadControls(IEnumerable<string> lines)
    {
        var values = new Dictionary<string, string>();
        bool inControls = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('[')) { inControls = line == "[Controls]"; continue; }
            int eq = line.IndexOf('=');
            if (!inControls || eq <= 0) continue;
            values[line[..eq]] = line[(eq + 1)..].Trim('"');
        }
        return values;
    }

    // "engine:keyboard,code:67,toggle:0" → engine=keyboard, code=67, toggle=0.
    private static Dictionary<string, string> Params(string text)
    {
        var p = new Dictionary<string, string>();
        foreach (var part in text.Split(','))
        {
            int colon = part.IndexOf(':');
            if (colon > 0) p[part[..colon]] = Unescape(part[(colon + 1)..]);
        }
        return p;
    }

    // The key of one binding; 0 when it is not a keyboard key.
    private static int KeyOf(Dictionary<string, string> p) =>
        p.GetValueOrDefault("engine") == "keyboard" && int.TryParse(p.GetValueOrDefault("code"), out int code) ? VkOf(code) : 0;

    private static Stick StickOf(string text)
    {
        var p = Params(text);
        if (p.GetValueOrDefault("engine") != "analog_from_button") return new Stick(0, 0, 0, 0, 0);
        int Way(string name) => p.TryGetValue(name, out var b) ? KeyOf(Params(b)) : 0;
        return new Stick(Way("up"), Way("left"), Way("down"), Way("right"), Way("modifier"));
    }

    // Qt's codes for the keys that aren't their own character, beside the Windows code.
    private static readonly (int Vk, int Qt)[] Named =
    [
        (0x1B, 0x01000000), (0x09, 0x01000001), (0x08, 0x01000003), (0x0D, 0x01000004), (0x2D, 0x01000006),
        (0x2E, 0x01000007), (0x13, 0x01000008), (0x24, 0x01000010), (0x23, 0x01000011), (0x25, 0x01000012),
        (0x26, 0x01000013), (0x27, 0x01000014), (0x28, 0x01000015), (0x21, 0x01000016), (0x22, 0x01000017),
        (0x10, 0x01000020), (0x11, 0x01000021), (0x12, 0x01000023), (0x14, 0x01000024), (0x20, 0x20),
        (0xBA, ';'), (0xBB, '='), (0xBC, ','), (0xBD, '-'), (0xBE, '.'), (0xBF, '/'), (0xC0, '`'),
        (0xDB, '['), (0xDC, '\\'), (0xDD, ']'), (0xDE, '\''),
    ];

    /// <summary>A Qt key code as a Windows virtual key; 0 for a key this doesn't know.</summary>
    internal static int VkOf(int qt) => qt switch
    {
        >= 'A' and <= 'Z' or >= '0' and <= '9' => qt,
        // The keypad's Enter is Enter too.
        0x01000005 => 0x0D,
        >= 0x01000030 and <= 0x01000047 => 0x70 + qt - 0x01000030,
        _ => Array.Find(Named, n => n.Qt == qt).Vk,
    };

    private static int QtOf(int vk) => vk switch
    {
        0 => 0,
        >= 'A' and <= 'Z' or >= '0' and <= '9' => vk,
        >= 0x70 and <= 0x87 => 0x01000030 + vk - 0x70,
        _ => Array.Find(Named, n => n.Vk == vk).Qt,
    };
}
