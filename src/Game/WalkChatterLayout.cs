using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the people's chatter lines live: the character records (their count and the end record of
/// each group, one group per file), and the message files (each file's line count and its line
/// pointers, files FileStride apart).
/// </summary>
internal sealed record WalkChatterLayout(PointerChain Characters, ulong Count, ulong GroupEnds, int Groups,
    PointerChain Messages, ulong LineCounts, ulong Lines, ulong FileStride, int Files);
