using CommandLine;
using FE3HAccess.Display;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// All members are required, and Slots and ItemModel are plain ints, not offsets.
/// </summary>
internal sealed record WalkRandomLayout(
    [property: Parse(Name = "table", Required = true)] PointerChain Table,
    [property: Parse(Name = "count", Required = true)] int Count,
    [property: Parse(Name = "stride", Required = true)] ulong Stride,
    [property: Parse(Name = "x", Required = true)] ulong X,
    [property: Parse(Name = "y", Required = true)] ulong Y,
    [property: Parse(Name = "z", Required = true)] ulong Z,
    [property: Parse(Name = "objects", Required = true)] PointerChain Objects,
    [property: Parse(Name = "slots", Required = true)] int Slots,
    [property: Parse(Name = "class", Required = true)] ulong Class,
    [property: Parse(Name = "model", Required = true)] ulong Model,
    [property: Parse(Name = "position", Required = true)] ulong Position,
    [property: Parse(Name = "itemModel", Required = true)] int ItemModel);
