using System.Globalization;
using System.Reflection;

namespace FE3HAccess.Core;

/// <summary>
/// The settings file's values. Each key is the property of the same words: "key_item_prev_2" is
/// KeyItemPrev2. Hotkeys stay the strings the file holds. A new Settings holds the sample's
/// values, so the defaults live in one place, SettingsFile's sample.
/// </summary>
internal sealed class Settings
{
    internal int PollHz { get; private set; }
    internal bool SapiFallback { get; private set; }
    internal string EdenProcess { get; private set; } = "";
    internal string Layout { get; private set; } = "";

    internal string KeyRepeat { get; private set; } = "";
    internal string KeyHistoryBack { get; private set; } = "";
    internal string KeyHistoryForward { get; private set; } = "";
    internal string KeyQuit { get; private set; } = "";
    internal string KeyCategoryPrev { get; private set; } = "";
    internal string KeyCategoryNext { get; private set; } = "";
    internal string KeyItemPrev { get; private set; } = "";
    internal string KeyItemNext { get; private set; } = "";
    internal string KeyItemFirst { get; private set; } = "";
    internal string KeyItemLast { get; private set; } = "";
    internal string KeyCategoryPrev2 { get; private set; } = "";
    internal string KeyCategoryNext2 { get; private set; } = "";
    internal string KeyItemPrev2 { get; private set; } = "";
    internal string KeyItemNext2 { get; private set; } = "";
    internal string KeyItemFirst2 { get; private set; } = "";
    internal string KeyItemLast2 { get; private set; } = "";
    internal string KeyCategoryFirst { get; private set; } = "";
    internal string KeyCategoryLast { get; private set; } = "";
    internal string KeyCategoryFirst2 { get; private set; } = "";
    internal string KeyCategoryLast2 { get; private set; } = "";
    internal string KeyDistance { get; private set; } = "";
    internal string KeyPath { get; private set; } = "";
    internal string KeyTerrain { get; private set; } = "";
    internal string KeyAutoWalk { get; private set; } = "";
    internal string KeyWallSounds { get; private set; } = "";
    internal string KeySceneDescriptions { get; private set; } = "";

    internal bool DangerSound { get; private set; }
    internal bool MoveSound { get; private set; }
    internal bool Buffers { get; private set; }
    internal bool Dialogue { get; private set; }
    internal bool WallSounds { get; private set; }
    internal string Romfs { get; private set; } = "";

    internal int BeaconVolume { get; private set; }
    internal int ArrivalVolume { get; private set; }
    internal int CategoryVolume { get; private set; }
    internal int ItemVolume { get; private set; }
    internal int WallVolume { get; private set; }
    internal int DoorVolume { get; private set; }
    internal int NpcVolume { get; private set; }
    internal int GroundItemVolume { get; private set; }
    internal int TurnBeaconVolume { get; private set; }
    internal int TurnSoundVolume { get; private set; }
    internal int BumpVolume { get; private set; }
    internal int PressVolume { get; private set; }
    internal int ReelVolume { get; private set; }
    internal int ReelLeadMs { get; private set; }
    internal int TickVolume { get; private set; }

    internal bool SceneDescriptions { get; private set; }
    internal bool Controller { get; private set; }
    internal bool Remote { get; private set; }

    internal Settings() => Apply(SettingsFile.Sample);

    /// <summary>The settings in the file at the path; a missing file is first written from the
    /// sample.</summary>
    internal static Settings LoadOrCreate(string path)
    {
        if (!File.Exists(path)) SettingsFile.Save(path);
        var settings = new Settings();
        settings.Apply(File.ReadAllText(path));
        return settings;
    }

    /// <summary>
    /// Sets the value of one key as the file writes it ("true", "40", "Ctrl+]"). False for a key
    /// with no property (debug_link, a typo) or a value that doesn't read as the property's
    /// type; the old value then stays.
    /// </summary>
    internal bool Set(string key, string value)
    {
        // "reel_lead_ms" -> "ReelLeadMs".
        string name = string.Concat(key.Trim().ToLowerInvariant().Split('_')
            .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        var p = typeof(Settings).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic);
        if (p == null) return false;
        value = value.Trim();
        object? read = p.PropertyType == typeof(bool) ? (bool.TryParse(value, out var b) ? b : null)
            : p.PropertyType == typeof(int) ? (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null)
            : value;
        if (read == null) return false;
        p.SetValue(this, read);
        return true;
    }

    // Every line that sets a key, found as SettingsFile finds it; the value is the rest of the
    // line after the '='.
    private void Apply(string text)
    {
        foreach (var line in text.Split('\n'))
            if (SettingsFile.KeyOf(line) is { } key) Set(key, line[(line.IndexOf('=') + 1)..]);
    }
}
