namespace FE3HAccess.Mod;

/// <summary>
/// One menu's answer to a key: what it speaks and the sound that follows it.
/// </summary>
internal readonly record struct MenuAnswer(string Line, MenuSound Sound = MenuSound.None);

/// <summary>
/// One row of the mod menu's settings: a value with its bounds, its spoken words and,
/// for a volume, a preview.
/// </summary>
internal sealed class SettingRow
{
    /// <summary>
    /// Matches the volume keys Sounds.Preview switches on, such as "beacon_volume".
    /// </summary>
    internal required string Key { get; init; }
    internal required string Name { get; init; }
    internal required string Description { get; init; }
    /// <summary>What a value is called when spoken; by default, on or off.</summary>
    internal Func<int, string> Words { get; init; } = v => v != 0 ? "on" : "off";
    internal required Func<int> Get { get; init; }
    internal required Action<int> Set { get; init; }
    internal required int Default { get; init; }
    internal int Min { get; init; } = 0;
    /// <summary>
    /// The defaults make a row a 0/1 switch unless it sets its own bounds.
    /// </summary>
    internal int Max { get; init; } = 1;
    internal int Step { get; init; } = 1;
    /// <summary>For the switches, which are the 0/1 rows (off and on).</summary>
    internal bool IsSwitch => Min == 0 && Max == 1;
    /// <summary>For a volume, the sound to play at the new level so you hear what you chose.</summary>
    internal Action? Preview { get; init; }
}
