using System.Diagnostics;
using FE3HAccess.Eden;

namespace FE3HAccess.Input;

/// <summary>
/// --setup-eden: puts Eden's player 1 on the keyboard keys the app sends and reads (EdenKeyMap's
/// defaults), in Eden's input settings (qt-config.ini, [Controls]). Every other line of the file
/// stays as it was.
/// </summary>
internal static class EdenSetup
{
    /// <summary>
    /// The settings file: the given path, else qt-config.ini in Eden's user folder (portable: the
    /// "user" folder beside eden's program; otherwise the per-user one). Null when none is found.
    /// </summary>
    internal static string? ConfigPath(string? given)
    {
        if (given != null) return given;
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eden");
        var folders = EdenFolders().Select(f => Path.Combine(f, "user")).Append(appData);
        // Eden on Windows keeps it in user\config; elsewhere straight in its folder.
        return folders.SelectMany(f => new[] { Path.Combine(f, "config", "qt-config.ini"), Path.Combine(f, "qt-config.ini") })
            .FirstOrDefault(File.Exists);
    }

    // Where eden's program may be: a running Eden's, and this app's own folder.
    private static IEnumerable<string> EdenFolders()
    {
        foreach (var p in Process.GetProcessesByName("eden"))
        {
            string? file = null;
            // The main module can't be read once the process has gone, or without the rights.
            try { file = p.MainModule?.FileName; }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            if (Path.GetDirectoryName(file) is { } dir) yield return dir;
        }
        yield return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Writes player 1's keyboard bindings, saying each step. Stops while Eden runs: it writes its
    /// settings when it closes and would put the old ones back. Returns the exit code.
    /// </summary>
    internal static int Run(string? configPath, bool edenRunning, Action<string> report)
    {
        if (configPath == null)
        {
            report("Eden's settings file wasn't found. Start Eden once and close it, then run this again, or give the path to qt-config.ini.");
            return 1;
        }
        report("Eden's settings file: " + configPath);
        if (edenRunning)
        {
            report("Eden is running. Close it first, then run this again: Eden saves its settings when it closes and would undo this.");
            return 1;
        }
        var lines = EdenKeyMap.Default.Lines().ToList();
        try
        {
            string text = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configPath))!);
            File.WriteAllText(configPath, Rewrite(text, lines));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            report("Eden's settings couldn't be written: " + e.Message);
            return 1;
        }
        report($"Player 1 is now on the keyboard keys FE3H Access uses: {lines.Count / 2} buttons and sticks written.");
        report("Done. Start Eden and keep player 1 on the keyboard.");
        return 0;
    }

    /// <summary>
    /// The file's text with each key's line in [Controls] replaced, the keys it lacks added at the
    /// end of that section (a new section at the end when there is none). Other lines are kept.
    /// </summary>
    internal static string Rewrite(string text, IEnumerable<(string Key, string Value)> changes)
    {
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Length == 0 ? [] : text.Split(newline).ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        int start = lines.FindIndex(l => l.Trim() == "[Controls]");
        if (start < 0)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add("[Controls]");
            start = lines.Count - 1;
        }
        // The section runs to the next heading.
        int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        // Added lines go after the section's last non-blank line.
        while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
        foreach (var (key, value) in changes)
        {
            int found = lines.FindIndex(start + 1, end - start - 1, l => l.StartsWith(key + "=", StringComparison.Ordinal));
            if (found >= 0) lines[found] = key + "=" + value;
            else lines.Insert(end++, key + "=" + value);
        }
        return string.Join(newline, lines) + newline;
    }
}
