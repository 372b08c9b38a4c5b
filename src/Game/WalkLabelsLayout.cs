namespace FE3HAccess.Game;

/// <summary>
/// Where one walk-label list lives: the shared class index, the spot records it picks from, the entry count, the spot stride and the alpha offset
/// within a spot.
/// </summary>
internal sealed record WalkLabelsLayout(ulong Class, ulong Spots, int Count, ulong Stride, ulong Alpha);
