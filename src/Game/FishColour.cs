using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Where the held fish's group value sits, and the word each value
/// stands for.
/// </summary>
internal sealed record FishColourLayout(
    PointerChain Fish, ulong GroupAt, IReadOnlyDictionary<int, string> Words);

internal static class FishColour
{
    /// <summary>
    /// The word for the held fish's group value, or null when the chain
    /// does not resolve, the read fails or the value has no word.
    /// </summary>
    internal static string? Word(GuestMemory mem, ulong main, FishColourLayout c)
    {
        // Every failure returns null, so the caller cannot tell a failed read from an unknown
        // group value.
        if (!c.Fish.TryResolve(mem, main, out var read)) return null;
        Span<byte> s = stackalloc byte[4];
        return mem.TryRead(read + c.GroupAt, s)
            && c.Words.TryGetValue(BitConverter.ToInt32(s), out var word)
                ? word : null;
    }
}
