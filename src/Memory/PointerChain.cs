namespace FE3HAccess.Memory;

/// <summary>A place in the game found from the main module: the module's base plus Base,
/// then for each offset the pointer stored there plus that offset.</summary>
internal sealed record PointerChain(ulong Base, ulong[] Offsets)
{
    /// <summary>False when a pointer on the way is 0, outside the arena or unreadable.</summary>
    internal bool TryResolve(GuestMemory mem, ulong mainBase, out ulong address)
    {
        address = mainBase + Base;
        foreach (var offset in Offsets)
        {
            if (!mem.TryReadPointer(address, out var ptr)) { address = 0; return false; }
            address = ptr + offset;
        }
        return true;
    }
}
