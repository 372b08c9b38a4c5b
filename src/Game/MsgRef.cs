namespace FE3HAccess.Game;

/// <summary>An entry in one of the game's message tables.</summary>
internal readonly record struct MsgRef(int Table, int Entry)
{
    /// <summary>The entry <paramref name="n"/> lines after this one in the same table.</summary>
    internal MsgRef Plus(int n) => this with { Entry = Entry + n };
}

/// <summary>Message tables named by what they hold.</summary>
internal static class Label
{
    /// <summary>The table of the screens' own words, where title ids are read (3 is the DLC's).</summary>
    internal const int Normal = 1;
}
