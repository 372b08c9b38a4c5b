/*
 * Rewrites a key = value settings text in place. Each change replaces the first line whose key
 * matches, ignoring case and surrounding spaces, or is appended at the end, and comments, blank
 * lines and every other line stay as they were. Save reads the file on disk, runs Rewrite over it
 * and writes the result back into the same file. When no file exists yet, Rewrite runs over Sample
 * instead, so a new file starts with all the commented defaults. KeyOf is the rule Rewrite uses to
 * tell which key a line sets.
 */
namespace FE3HAccess.Core;

// Keeps the settings file with its lines: a line that holds a key keeps its place and
// its comments above it, the rest of the file is untouched.
internal static class SettingsFile
{
    /// <summary>
    /// Default contents for a file that does not exist yet. It uses CRLF line ends and has no
    /// newline after the last line; Rewrite adds that one.
    /// </summary>
    internal const string Sample =
        "# FE3H Access settings. Lines starting with # are comments. The mod menu (F1 in Eden) changes most of them and saves them\r\n" +
        "# here.\r\n" +
        "# How many times per second the game is checked (10 to 60).\r\n" +
        "poll_hz = 30\r\n" +
        "# Eden debugger link: a research tool. Leave it off.\r\n" +
        "debug_link = false\r\n" +
        "debug_port = 6543\r\n" +
        "# Use the Windows SAPI voice when no screen reader is running.\r\n" +
        "sapi_fallback = true\r\n" +
        "eden_process = eden\r\n" +
        "layout = layouts/fe3h-1.2.0-us.json\r\n" +
        "# Hotkeys. They only work while Eden is the focused window.\r\n" +
        "key_repeat = Shift+P\r\n" +
        "key_history_back = Shift+[\r\n" +
        "key_history_forward = Shift+]\r\n" +
        "key_quit = Ctrl+Shift+Q\r\n" +
        "# Battle pathfinder (battle map, your phase): categories, items, distance (twice = guidance), whole path.\r\n" +
        "key_category_prev = -\r\n" +
        "key_category_next = =\r\n" +
        "key_item_prev = [\r\n" +
        "key_item_next = ]\r\n" +
        "# The first and last item of the category ([ and ] stop at the ends with a short sound).\r\n" +
        "key_item_first = Ctrl+[\r\n" +
        "key_item_last = Ctrl+]\r\n" +
        "# The same on a second key: Home / End for the categories, Page Up / Page Down for the items, Ctrl+Page Up / Down for the first\r\n" +
        "# and last item.\r\n" +
        "key_category_prev_2 = Home\r\n" +
        "key_category_next_2 = End\r\n" +
        "key_item_prev_2 = PageUp\r\n" +
        "key_item_next_2 = PageDown\r\n" +
        "key_item_first_2 = Ctrl+PageUp\r\n" +
        "key_item_last_2 = Ctrl+PageDown\r\n" +
        "# The first and last category that has items.\r\n" +
        "key_category_first = Ctrl+-\r\n" +
        "key_category_last = Ctrl+=\r\n" +
        "key_category_first_2 = Ctrl+Home\r\n" +
        "key_category_last_2 = Ctrl+End\r\n" +
        "key_distance = P\r\n" +
        "key_path = \\\r\n" +
        "# Battle map: the cursor square's terrain description.\r\n" +
        "key_terrain = '\r\n" +
        "# Battle map: a short low sound on danger squares while the Danger Area (ZR) is shown.\r\n" +
        "danger_sound = true\r\n" +
        "# Battle map: a short soft rising sound on each square the picked unit can move to (the blue squares).\r\n" +
        "move_sound = true\r\n" +
        "# Info buffers: Ctrl+Left / Ctrl+Right read the previous / next buffer of a big panel, Ctrl+Up / Ctrl+Down one item. The app takes\r\n" +
        "# Ctrl+arrows from Eden (only while Eden is in front) so the game's cursor doesn't move. false leaves them to Eden.\r\n" +
        "buffers = true\r\n" +
        "# Monastery: walk to the selected thing by itself (the key again stops it), and the wall sounds on / off. In a battle the wall sounds'\r\n" +
        "# key is the scanner: what is within 5 squares of the cursor. Pressed twice anywhere: the dialogue on / off (off, it stays in the\r\n" +
        "# history: Shift+P, Shift+[ and Shift+] read it).\r\n" +
        "key_auto_walk = Backspace\r\n" +
        "key_wall_sounds = O\r\n" +
        "# The dialogue spoken (O twice turns it off and on) and the wall sounds on (O): saved when they change, by their keys or in the mod\r\n" +
        "# menu, so the next start is the same.\r\n" +
        "dialogue = true\r\n" +
        "wall_sounds = false\r\n" +
        "# The monastery's exact walls come from the game's own files, found through Eden (its game folders and installed content, opened\r\n" +
        "# with Eden's keys). Optional: an unpacked RomFS folder (the one with DATA0.bin and DATA1.bin) to read them from instead.\r\n" +
        "romfs =\r\n" +
        "# Monastery sounds: each one's volume, 100 = as tuned, 0 = off (up to 200). The beacon, the arrival chime, the category and item\r\n" +
        "# sounds of the list keys, the wall sounds and the door sound.\r\n" +
        "beacon_volume = 100\r\n" +
        "arrival_volume = 100\r\n" +
        "category_volume = 100\r\n" +
        "item_volume = 100\r\n" +
        "wall_volume = 100\r\n" +
        "door_volume = 100\r\n" +
        "# The people and the items on the ground: while you walk, the people you can talk to within 20 m and the items in your section take\r\n" +
        "# turns making their sound from where they are.\r\n" +
        "npc_volume = 100\r\n" +
        "ground_item_volume = 100\r\n" +
        "# P twice: the turn-by-turn beacon. Its steady tone from the next turn, and the sound at each turn.\r\n" +
        "turn_beacon_volume = 100\r\n" +
        "turn_sound_volume = 100\r\n" +
        "# A soft thud while you push the stick and don't move (a wall, a prop, someone in the way).\r\n" +
        "bump_volume = 100\r\n" +
        "# A soft rising chime when A would do something in front of you: talk to someone, read or open something, take a stair or a door,\r\n" +
        "# pick up an item.\r\n" +
        "press_volume = 100\r\n" +
        "# Fishing: while reeling, two low ticks and a high one; press A with the high one for PERFECT. Their volume, and how many ms early\r\n" +
        "# they play to make up for the sound's and the press's delays (more = earlier, below 0 = later; after a GOOD the app says early or\r\n" +
        "# late: early, lower it; late, raise it).\r\n" +
        "reel_volume = 100\r\n" +
        "reel_lead_ms = -10\r\n" +
        "# Tea time: a soft tick each second while 5 to 1 seconds are left to pick a topic or a reaction (0 = off).\r\n" +
        "tick_volume = 100\r\n" +
        "# Scene descriptions: what the game's movies show, spoken at their moments. The key turns them on and off.\r\n" +
        "scene_descriptions = true\r\n" +
        "key_scene_descriptions = Ctrl+Shift+H\r\n" +
        "# The controller: play with an Xbox-style controller (XInput). The app passes it to Eden as Eden's keyboard keys and adds the mod's\r\n" +
        "# buttons (the mod menu's Controls list). Eden's player 1 must stay on the keyboard.\r\n" +
        "controller = true\r\n" +
        "# Remote control: a developer's testing tool. Leave it off.\r\n" +
        "remote = false";

    /// <summary>
    /// Changes are applied in the order given, so a key listed twice ends with its last value, and
    /// the text always comes back ending in a newline.
    /// </summary>
    internal static string Rewrite(string text, IEnumerable<(string Key, string Value)> changes)
    {
        // A single CRLF anywhere makes CRLF the separator for the whole text, and new lines get
        // that ending; otherwise LF is used.
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // Empty text gives no lines at all. Splitting "" would give one empty line, and an
        // appended key would then follow a blank first line.
        var lines = text.Length == 0 ? [] : text.Split(newline).ToList();
        // A final newline makes Split yield a trailing empty entry. Removing it keeps appended
        // keys off a blank line and stops the Join below from doubling the ending: "a = 1\n" gives
        // ["a = 1", ""], then ["a = 1"].
        if (text.EndsWith(newline, StringComparison.Ordinal))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        foreach ((string changedKey, string changedValue) in changes)
        {
            // Normalised the same way KeyOf normalises line keys, so "Poll_Hz " finds "poll_hz =
            // 30"; the written line also uses this lowercase form.
            string key = changedKey.Trim().ToLowerInvariant();
            // Only the first matching line is replaced; later lines setting the same key are left
            // as they are.
            int found = lines.FindIndex(line => KeyOf(line) == key);
            // The whole line is rebuilt as key = value, so the old spacing and anything after the
            // old value are dropped; the value is written untrimmed.
            string written = key + " = " + changedValue;
            // An unknown key goes at the very end, after any trailing comments.
            if (found >= 0) lines[found] = written;
            else lines.Add(written);
        }

        // With no lines left, as for empty text and no changes, the result is just the newline
        // itself.
        return string.Join(newline, lines) + newline;
    }

    /// <summary>
    /// With no changes an existing file is still rewritten, which at most adds a final newline if
    /// it lacked one; a missing file is created from Sample.
    /// </summary>
    internal static void Save(string path, params (string Key, string Value)[] changes)
    {
        if (!File.Exists(path))
        {
            // The change lines replace the matching defaults in place, so the new file keeps
            // Sample's comments and order.
            File.WriteAllText(path, Rewrite(Sample, changes));
            return;
        }

        string written = Rewrite(File.ReadAllText(path), changes);

        // UTF-8 without a byte order mark.
        byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(written);
        // FileMode.Open writes into the existing file rather than creating a new one, and it
        // throws if the file has gone since the Exists check. FileShare.Read lets other readers
        // keep the file open meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
        // Writing starts at offset zero, so a shorter text would leave the old tail behind. With
        // 120 old bytes and 100 new ones, the last 20 would remain without this truncation.
        stream.SetLength(bytes.Length);
    }

    // The key a line sets, null when the line sets none.
    internal static string? KeyOf(string line)
    {
        string trimmed = line.Trim();
        // Spaces are trimmed first, so an indented # line is still a comment and sets no key.
        if (trimmed.Length == 0 || trimmed[0] == '#') return null;

        int equals = trimmed.IndexOf('=');
        // The key is what precedes the first '=', so "key_category_next = =" sets
        // key_category_next, and "romfs =" sets romfs with an empty value. A line without '=', or
        // starting with '=', sets none.
        return equals > 0 ? trimmed[..equals].Trim().ToLowerInvariant() : null;
    }
}
