namespace FE3HAccess.Game;

/// <summary>
/// One read of the battle map state: turn, phase, cursor, whether the danger overlay is shown and the
/// map size. <see cref="Prep"/> marks a preparations map.
/// </summary>
internal sealed record BattleSnapshot(int Turn, int Phase, int CursorX, int CursorY, bool DangerShown, int MapWidth, int MapHeight)
{
    /// <summary>
    /// Set apart from the constructor, so snapshots built without it are not preparations maps.
    /// </summary>
    internal bool Prep { get; init; }
}

/// <summary>A unit on the battle map: where it stands, whose it is, how much of it is left, and what it is.</summary>
internal readonly record struct BattleUnit(int Slot, int Team, int X, int Y, int Flags, int Hp, int BaseHp, int Level, int Class, int Person, int Name)
{
    /// <summary>Alive and standing on the map: flag 0x2 set and 0x20 clear.</summary>
    internal bool OnMap => (Flags & 0x2) != 0 && (Flags & 0x20) == 0;
    /// <summary>
    /// Set apart from the positional fields. It defaults to false.
    /// </summary>
    internal bool Hidden { get; init; }

    /// <summary>Footprint side in squares; 1 unless set otherwise.</summary>
    internal int Size { get; init; } = 1;

    /// <summary>Does this unit's footprint cover that square.</summary>
    internal bool Covers(int x, int y) => x >= X && x < X + Size && y >= Y && y < Y + Size;

    /// <summary>Per-square barrier bits over the footprint, row-major within Size; only used for
    /// footprints larger than one square.</summary>
    internal int Barriers { get; init; }
    /// <summary>
    /// Bit index is (y - Y) * Size + (x - X). For example, with Size 2, the square at (X+1, Y+1)
    /// tests bit 3. Single-square units always report false.
    /// </summary>
    internal bool BarrierAt(int x, int y) => Size > 1 && Covers(x, y) && ((Barriers >> ((y - Y) * Size) + (x - X)) & 1) != 0;
    /// <summary>
    /// Counts every set bit, whatever the footprint size.
    /// </summary>
    internal int BarrierCount => System.Numerics.BitOperations.PopCount((uint)Barriers);
}

/// <summary>One tile of the decoded map: its terrain, its range value, and whether it threatens the player.</summary>
internal record struct BattleSquare(int Terrain, int Range, bool Danger, bool Marked = false)
{
    /// <summary>A valid attack target for the selected unit.</summary>
    internal bool Target { get; set; }

    /// <summary>The square is occupied by a unit the game does not currently draw on its map.</summary>
    internal bool OutOfSight { get; set; }

    /// <summary>A door terrain that has been opened: the square shows its changed terrain.</summary>
    internal bool OpenDoor { get; set; }

    /// <summary>The uses left of a siege weapon standing here; null on other squares.</summary>
    internal int? SiegeUses { get; set; }
}
