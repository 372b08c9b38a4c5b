namespace FE3HAccess.Memory;

// The Windows memory state and type constants.
internal static class MemConst
{
    /// <summary>
    /// The memory state and type values from the Windows API. Commit, reserve and free are states;
    /// private, mapped and image are types.
    /// </summary>
    internal const uint MEM_COMMIT = 0x1000;
    internal const uint MEM_RESERVE = 0x2000;
    internal const uint MEM_FREE = 0x10000;
    internal const uint MEM_PRIVATE = 0x20000;
    internal const uint MEM_MAPPED = 0x40000;
    internal const uint MEM_IMAGE = 0x1000000;
}
