/*
 * Turns hotkey strings and Windows virtual-key codes into spoken key names, then builds the
 * keyboard and controller help pages from them. Keyboard reads each mod binding from Settings and
 * passes it through Words, which splits it on '+' and names each part with Word, so a rebound key
 * shows up on the page under its new name. GameButtons adds a final section from Eden's key map,
 * naming codes with VkName. Controller needs no input and always returns the same text.
 */
using System.Linq;
using FE3HAccess.Core;
using FE3HAccess.Eden;

namespace FE3HAccess.Mod;

/// <summary>
/// Hotkeys and virtual keys as spoken names ("Control+Left", "Page Down", "Left bracket"),
/// so a rebound key names itself.
/// </summary>
internal static class KeyList
{
    /// <summary>
    /// A hotkey spelled the way Settings writes it, said instead: each part its keyboard
    /// key's own name, the modifiers in their spoken forms ("Control+Shift+F5").
    /// </summary>
    internal static string Words(string hotkey) =>
        string.Join("+", hotkey.Split('+', StringSplitOptions.TrimEntries).Select(Word));

    /// <summary>One hotkey part's spoken name.</summary>
    private static string Word(string part) => part.ToLowerInvariant() switch
    {
        "ctrl" or "control" => "Control",
        "shift" => "Shift",
        "alt" => "Alt",
        "[" => "Left bracket",
        "]" => "Right bracket",
        "-" => "Minus",
        "=" => "Equals",
        "\\" => "Backslash",
        "'" => "Apostrophe",
        ";" => "Semicolon",
        "pgup" or "pageup" => "Page Up",
        "pgdn" or "pagedown" => "Page Down",
        "backspace" => "Backspace",
        "home" => "Home",
        "end" => "End",
        "left" => "Left",
        "right" => "Right",
        "up" => "Up",
        "down" => "Down",
        _ => part.ToUpperInvariant(),
    };

    /// <summary>The keyboard page, the mod's keys as the sheet writes them, then Eden's keys for the game's own.</summary>
    internal static KeyPage Keyboard(Settings s, EdenKeyMap map)
    {
        // Short alias for Words so the many KeyLine calls stay readable; being static, it captures
        // nothing from Keyboard.
        static string W(string k) => Words(k);
        // Joins two hotkeys for one line. For example, "Ctrl+Left" and "ctrl+right" each split on
        // '+', and Word lowercases every part before matching it, so the result is "Control+Left
        // and Control+Right".
        static string Pair(string a, string b) => W(a) + " and " + W(b);
        // F1 is a fixed string here, not read from Settings. KeyWallSounds pressed twice is
        // described as the dialogue switch in this section, while its single press means different
        // things in the battle and monastery sections.
        var everywhere = new KeySection("Everywhere", [
            new KeyLine("F1", "the mod menu: sounds, settings and these keys."),
            new KeyLine(W(s.KeyRepeat), "repeat the last line."),
            new KeyLine(Pair(s.KeyHistoryBack, s.KeyHistoryForward), "step back and forward through what was said."),
            new KeyLine(W(s.KeyWallSounds) + " twice", "the dialogue on or off. When it is off, conversations aren't spoken, but the history keys still read them."),
            new KeyLine(W(s.KeySceneDescriptions), "the scene descriptions on or off: what the movies show, at their moments."),
            new KeyLine(W(s.KeyQuit), "quit FE3H Access."),
        ]);
        // Each line reads two sets of bindings from Settings. The primary pair forms the key text,
        // and the second pair goes inside the description, so both sets appear on a single line.
        var battle = new KeySection("Battle", [
            new KeyLine(Pair(s.KeyCategoryPrev, s.KeyCategoryNext),
                $"the pathfinder's categories (enemies, allies, chests, healing squares, objects, target destinations). {Pair(s.KeyCategoryPrev2, s.KeyCategoryNext2)} do the same."),
            new KeyLine(Pair(s.KeyItemPrev, s.KeyItemNext),
                $"the items in the category, nearest first. {Pair(s.KeyItemPrev2, s.KeyItemNext2)} do the same."),
            new KeyLine(Pair(s.KeyItemFirst, s.KeyItemLast), $"the first and last item. {Pair(s.KeyItemFirst2, s.KeyItemLast2)} do the same."),
            new KeyLine(Pair(s.KeyCategoryFirst, s.KeyCategoryLast), $"the first and last category that has something. {Pair(s.KeyCategoryFirst2, s.KeyCategoryLast2)} do the same."),
            new KeyLine(W(s.KeyDistance), "how far it is from the cursor, in arrow keys."),
            new KeyLine(W(s.KeyDistance) + " twice", "guidance as you move the cursor. With a unit picked, it leads to where that unit stops this turn."),
            new KeyLine(W(s.KeyPath), "the whole path. With a unit picked, its route turn by turn."),
            new KeyLine(W(s.KeyWallSounds), "the scanner: everything within 5 squares of the cursor, nearest first."),
            new KeyLine(W(s.KeyTerrain), "the terrain of the cursor's square."),
        ]);
        // Reuses the battle section's settings, so one key is listed with a different meaning per
        // scene. The four pathfinder keys are joined by hand with commas instead of two Pairs,
        // which gives one line for all of them.
        var monastery = new KeySection("Monastery", [
            new KeyLine($"{W(s.KeyCategoryPrev)}, {W(s.KeyCategoryNext)}, {W(s.KeyItemPrev)} and {W(s.KeyItemNext)}", "the pathfinder's lists: places, people, quests, objects, items and exits."),
            new KeyLine(W(s.KeyDistance), "the beacon, a sound from where the chosen thing is."),
            new KeyLine(W(s.KeyDistance) + " twice", "the turn-by-turn beacon."),
            new KeyLine(W(s.KeyPath), "the way to the chosen thing, stretch by stretch."),
            new KeyLine(W(s.KeyAutoWalk), "walk to the chosen thing by itself. Press it again to stop."),
            new KeyLine(W(s.KeyWallSounds), "the wall sounds on or off."),
            new KeyLine(W(s.KeyTerrain), "the date, where you are, your activity points, your professor level and your quests' goals."),
        ]);
        // The info buffer and mod menu sections are literal text. They do not follow Settings, so
        // changing a binding leaves these lines as they are.
        var buffers = new KeySection("Info buffers", [
            new KeyLine("Control+Left and Control+Right", "the previous and next part of a big panel: a unit's details, a shop item, the battle forecast, the unit under the cursor."),
            new KeyLine("Control+Up and Control+Down", "one item at a time inside that part."),
        ]);
        var menu = new KeySection("Mod menu", [
            new KeyLine("Up and Down", "the tabs, or the items inside one."),
            new KeyLine("Enter", "open a tab; on a switch, turn it over."),
            new KeyLine("Left and Right", "change a setting; in these lists, jump between sections."),
            new KeyLine("Escape", "back; from the tabs, close the menu."),
            new KeyLine("F1", "close the menu from anywhere."),
        ]);
        // Sections appear in this list's order, with the game's own buttons last. The third
        // argument is passed as an empty string.
        return new KeyPage("Keyboard", [everywhere, battle, monastery, buffers, menu, GameButtons(map)], "");
    }

    /// <summary>
    /// The game's buttons on Eden's keyboard: every button with a key, each stick's ways,
    /// the d-pad and the two stick-clicks.
    /// </summary>
    private static KeySection GameButtons(EdenKeyMap map)
    {
        // Lines are added only for inputs that have a key, so an unbound button is left off rather
        // than shown as empty.
        var lines = new List<KeyLine>();
        // Covers ten buttons with their spoken names. The d-pad and both stick clicks are handled
        // separately below.
        foreach (var (button, name) in new[] {
            (SwitchButton.A, "A"), (SwitchButton.B, "B"), (SwitchButton.X, "X"), (SwitchButton.Y, "Y"),
            (SwitchButton.L, "L"), (SwitchButton.R, "R"), (SwitchButton.ZL, "ZL"), (SwitchButton.ZR, "ZR"),
            (SwitchButton.Plus, "Plus"), (SwitchButton.Minus, "Minus") })
        {
            // A code of 0 is treated as no key bound, and that button gets no line.
            int vk = map.Button(button);
            if (vk != 0) lines.Add(new KeyLine(VkName(vk), $"the {name} button."));
        }
        // The left stick gets a line only when all four directions are bound, because Ways returns
        // null otherwise. A nonzero Modifier adds the note about holding that key for a slow push.
        var l = map.LeftStick;
        var lWays = Ways(l.Up, l.Left, l.Down, l.Right);
        if (lWays != null) lines.Add(new KeyLine(lWays, l.Modifier != 0
            ? $"the left stick. Hold {VkName(l.Modifier)} for a slow push." : "the left stick."));
        // The right stick follows the same rule with no modifier note.
        var r = map.RightStick;
        var rWays = Ways(r.Up, r.Left, r.Down, r.Right);
        if (rWays != null) lines.Add(new KeyLine(rWays, "the right stick."));
        // The d-pad's own keys; the arrow keys are said as what they are.
        var dpad = new[] { map.Button(SwitchButton.Up), map.Button(SwitchButton.Down), map.Button(SwitchButton.Left), map.Button(SwitchButton.Right) };
        // The dpad array is ordered up, down, left, right. The codes compared against are the ones
        // VkName names Up, Down, Left and Right arrow, so an exact match becomes one plain "The
        // arrow keys" line. Any other binding is reordered as indexes 0, 2, 1, 3 to match Ways'
        // up, left, down, right order. If any direction is 0, no d-pad line is written.
        if (dpad.SequenceEqual(new[] { 0x26, 0x28, 0x25, 0x27 }))
            lines.Add(new KeyLine("The arrow keys", "the d-pad."));
        else if (Ways(dpad[0], dpad[2], dpad[1], dpad[3]) is { } dw)
            lines.Add(new KeyLine(dw, "the d-pad (up, left, down, right)."));
        // Each stick click is named on its own, and a 0 code skips that click's line.
        int lClick = map.Button(SwitchButton.LStick);
        if (lClick != 0) lines.Add(new KeyLine(VkName(lClick), "pressing the left stick."));
        int rClick = map.Button(SwitchButton.RStick);
        if (rClick != 0) lines.Add(new KeyLine(VkName(rClick), "pressing the right stick."));
        // When nothing in the map has a key, the section is returned with an empty list.
        return new KeySection("The game's buttons on Eden's keyboard", lines);
    }

    /// <summary>
    /// Up, left, down and right's keys as one phrase, or null when any of them has no key.
    /// </summary>
    private static string? Ways(int up, int left, int down, int right)
    {
        // All four directions must be bound. One missing key makes the whole phrase null, and
        // callers then skip the line.
        if (up == 0 || left == 0 || down == 0 || right == 0) return null;
        // For example, keys 0x57, 0x41, 0x53 and 0x44 fall in VkName's letter range and are cast
        // straight to characters, giving "W, A, S and D". Code 0x70 falls in the F-key range, and
        // 0x70 - 0x6F gives "F1".
        return $"{VkName(up)}, {VkName(left)}, {VkName(down)} and {VkName(right)}";
    }

    /// <summary>A Windows virtual key code as its key's own name.</summary>
    internal static string VkName(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        0x20 => "Space", 0x10 => "Shift", 0x11 => "Control", 0x12 => "Alt", 0x08 => "Backspace",
        0x0D => "Enter", 0x09 => "Tab", 0x1B => "Escape", 0x14 => "Caps Lock",
        0x24 => "Home", 0x23 => "End", 0x21 => "Page Up", 0x22 => "Page Down",
        0x2D => "Insert", 0x2E => "Delete",
        0x25 => "Left arrow", 0x26 => "Up arrow", 0x27 => "Right arrow", 0x28 => "Down arrow",
        0xBD => "Minus", 0xBB => "Equals", 0xDB => "Left bracket", 0xDD => "Right bracket",
        0xDC => "Backslash", 0xDE => "Apostrophe", 0xBA => "Semicolon", 0xBC => "Comma",
        0xBE => "Period", 0xBF => "Slash", 0xC0 => "Grave",
        _ => $"key {vk:X2}",
    };

    /// <summary>The controller's page: what the buttons and sticks do.</summary>
    internal static KeyPage Controller()
    {
        // The controller page is fixed text and reads neither Settings nor the key map. These
        // lines describe ZR and ZL as modifiers held with other buttons.
        var modifier = new KeySection("Everywhere", [
            new KeyLine("ZR and the d-pad", "the info buffers: Left and Right the previous and next part, Up and Down one item."),
            new KeyLine("ZR and B", "the terrain in a battle, the status line in the monastery."),
            new KeyLine("ZR and Y", "stop speaking."),
            new KeyLine("ZL, ZR and the d-pad", "Left and Right step through what was said, Up repeats the last line, Down turns the dialogue on or off."),
            new KeyLine("ZL, ZR and Plus", "the mod menu."),
            new KeyLine("ZL or ZR alone", "the game's ZL or ZR, when you let go."),
        ]);
        // Navigation is held together by ZL. The X and A entries each give two meanings, one for
        // the monastery and one for a battle, matching the keyboard page.
        var navigation = new KeySection("Navigation", [
            new KeyLine("ZL and the d-pad", "the pathfinder: Left and Right the categories, Up and Down the items."),
            new KeyLine("ZL and L or R", "the first or last item."),
            new KeyLine("ZL and X", "the beacon in the monastery, how far in a battle. Twice: turn by turn, or guidance."),
            new KeyLine("ZL and A", "the wall sounds on or off in the monastery, the scanner in a battle."),
            new KeyLine("ZL and B", "the whole path."),
            new KeyLine("ZL and pressing the left stick", "walk to the chosen thing by itself; again to stop."),
        ]);
        // Describes the controller inside the mod menu. Plus closes the menu, which mirrors F1 on
        // the keyboard page.
        var menu = new KeySection("Mod menu", [
            new KeyLine("The d-pad or the left stick", "move, and change a setting."),
            new KeyLine("A", "open a tab; on a switch, turn it over."),
            new KeyLine("B", "back."),
            new KeyLine("Plus", "close the menu."),
        ]);
        // Names buttons by their positions on a Switch controller, so the letters printed on other
        // controllers may differ from the names given here.
        var buttons = new KeySection("The game's buttons on the controller", [
            new KeyLine("A, B, X and Y", "as on a Switch controller: A is the right button, B the bottom one, X the top one and Y the left one, whatever your controller's labels say."),
            new KeyLine("L and R", "the shoulder buttons."),
            new KeyLine("ZL and ZR", "the triggers; pressed alone, the game gets them when you let go."),
            new KeyLine("Minus and Plus", "the two small middle buttons: Back and Start on an Xbox controller."),
            new KeyLine("The left stick", "walk; a half push walks slowly."),
            new KeyLine("The right stick", "the camera."),
            new KeyLine("The d-pad", "the d-pad."),
        ]);
        // Sections appear in this order. Unlike the keyboard page, nothing here depends on the
        // current bindings.
        return new KeyPage("Controller", [modifier, navigation, menu, buttons], "");
    }
}
