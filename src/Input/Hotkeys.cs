namespace FE3HAccess.Input;

/// <summary>
/// Global hotkeys via polling (<c>GetAsyncKeyState</c>) rather than
/// <c>RegisterHotKey</c>. A message-based hotkey is consumed — the fullscreen game
/// would never see F7, breaking its in-game function set — while polling leaves
/// the key delivered to the foreground application untouched.
/// </summary>
internal sealed class Hotkeys
{
    // Modifier virtual keys (winuser.h).
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

    private readonly Func<int, bool> _isDown;
    private readonly Func<bool> _isActive;
    private readonly List<Binding> _bindings = [];

    /// <summary>Internal for the GUI's key-capture test.</summary>
    internal Hotkeys(Func<int, bool> isDown, Func<bool> isActive)
    {
        _isDown = isDown;
        _isActive = isActive;
    }

    /// <summary>
    /// Bindings are never removed, and the same chord may be added more than once.
    /// </summary>
    internal void Add(Hotkey key, Action action) => _bindings.Add(new(key, action));

    /// <summary>Fire the bindings for <paramref name="key"/> — a test seam, since
    /// the poll loop's key state is the OS's, not the test's to set. Exact modifiers,
    /// as <see cref="Poll"/> uses: a test
    /// should pin that Ctrl+F7 does not fire an F7 binding.</summary>
    internal bool Fire(Hotkey key)
    {
        // Every binding with an equal chord runs, so duplicate bindings all fire; the result is
        // false only when none matched.
        var fired = false;
        foreach (var b in _bindings)
            if (b.Key == key)
            {
                b.Action();
                fired = true;
            }
        return fired;
    }

    /// <summary>One poll tick.</summary>
    internal void Poll()
    {
        // Read once per tick so every binding in this pass sees the same activity state.
        var active = _isActive();
        // Exact modifiers: Ctrl+F8 must not fire an F8 binding.
        var ctrl = active && _isDown(VK_CONTROL);
        var shift = active && _isDown(VK_SHIFT);
        var alt = active && _isDown(VK_MENU);

        foreach (var b in _bindings)
        {
            // Modifier state must match exactly in both directions: Ctrl+F8 does not fire F8, and
            // F8 alone does not fire Ctrl+F8.
            var down = active
                       && _isDown(b.Key.Vk)
                       && b.Key.Ctrl == ctrl && b.Key.Shift == shift && b.Key.Alt == alt;
            // Fires only on the rising edge, so a held key runs its action once rather than on
            // every tick.
            if (down && !b.WasDown)
                b.Action();
            // Also updated while inactive, where down is always false, so a key still held when
            // activity returns fires on the first active tick.
            b.WasDown = down;
        }
    }

    private sealed class Binding(Hotkey key, Action action)
    {
        internal Hotkey Key { get; } = key;
        internal Action Action { get; } = action;
        /// <summary>Edge detection: one action per press, not per poll while held.</summary>
        internal bool WasDown { get; set; }
    }
}

/// <summary>A chord of up to three modifiers and one key — "Alt+Shift+5". Parsed
/// once at startup so a malformed config fails loudly there rather than each
/// poll. Internal for the GUI's key-capture test.</summary>
internal readonly record struct Hotkey(bool Ctrl, bool Shift, bool Alt, int Vk)
{
    /// <summary>@brief Parse a chord such as "Alt+Shift+5" into a Hotkey.</summary>
    /// <param name="text">The '+'-joined chord text from a config file.</param>
    internal static Hotkey Parse(string text)
    {
        // '+' is never itself a key here — not VkKeyScan's AltGr — so splitting is
        // unambiguous.
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        // Split never returns an empty array, so this catches empty text and a trailing '+', as in
        // "Ctrl+", where the last part is "".
        if (parts.Length == 0 || parts[^1].Length == 0)
            throw new FormatException($"hotkey '{text}' has no key");

        bool ctrl = false, shift = false, alt = false;
        // Duplicates are tolerated: "Ctrl+Control+F7" parses the same as "Ctrl+F7". Modifier names
        // are case-insensitive.
        foreach (var modifier in parts[..^1])
            switch (modifier.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
                default: throw new FormatException($"hotkey '{text}': unknown modifier '{modifier}'");
            }

        // The full text is passed along only so error messages can quote the whole chord.
        return new(ctrl, shift, alt, KeyToVk(parts[^1], text));
    }

    /// <summary>
    /// A key name → virtual key. Single characters map by value — A-Z and 0-9 equal
    /// their own codes — so a layout abstraction would only add failure modes.
    /// </summary>
    private static int KeyToVk(string key, string text)
    {
        // Upper-casing makes "a" and "A" the same key, and matches names such as "pgup".
        var name = key.ToUpperInvariant();
        var single = name.Length == 1;
        if (single
            && (char.IsAsciiLetterUpper(name[0])
                || char.IsAsciiDigit(name[0])))
            return name[0];

        // Punctuation, by US-QWERTY character — the layout the game assumes anyway.
        return name switch
        {
            "[" => 0xDB,
            "]" => 0xDD,
            "-" => 0xBD,
            "=" => 0xBB,
            "\\" => 0xDC,
            "'" => 0xDE,
            ";" => 0xBA,
            "LEFT" => 0x25,
            "UP" => 0x26,
            "RIGHT" => 0x27,
            "DOWN" => 0x28,
            "HOME" => 0x24,
            "END" => 0x23,
            "PAGEUP" or "PGUP" => 0x21,
            "PAGEDOWN" or "PGDN" => 0x22,
            "BACKSPACE" => 0x08,
            var f when f is ['F', _] or ['F', _, _]
                       && int.TryParse(f.AsSpan(1), out var n) && n is >= 1 and <= 12 => 0x6F + n,
            _ => throw new FormatException($"hotkey '{text}': unknown key '{key}'"),
        };
    }
}
