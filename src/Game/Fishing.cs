using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the fishing game's numbers come from on the retail build, per
/// install, plus the colour table that turns the rim's fill into words.
/// </summary>
internal sealed record FishingLayout(ulong Bite, ReelLayout Reel) {
    /// <summary>The rim's colours, when the build says how to read them.</summary>
    internal FishColourLayout? Colour { get; init; }
}

/// <summary>
/// Where a reel's numbers come from: the chain that holds the ring's
/// cells, the slope of the rim's gauge, the per-slot window bitmask, the
/// gauge-fill word, the rating and its words, and the ring widget with
/// its class.
/// </summary>
internal sealed record ReelLayout(
    PointerChain Ring, PointerChain Slope, PointerChain Windows,
    PointerChain Gauge, PointerChain Rating, MsgRef Words,
    PointerChain RingWidget, ulong RingClass);
