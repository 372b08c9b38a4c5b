namespace FE3HAccess.Game;

/// <summary>An entry in one of the game's message tables.</summary>
internal readonly record struct MsgRef(int Table, int Entry)
{
    /// <summary>The entry <paramref name="n"/> lines after this one in the same table.</summary>
    internal MsgRef Plus(int n) => this with { Entry = Entry + n };
}
