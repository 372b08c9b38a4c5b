namespace FE3HAccess.Memory;

// The emulator process's memory: reads and the regions it holds.
internal interface IProcessMemory : IDisposable
{
    /// <summary>
    /// The emulator's process.
    /// </summary>
    int ProcessId { get; }

    bool HasExited { get; }

    bool Read(ulong address, Span<byte> dest);

    /// <summary>
    /// The address ranges that reads can try.
    /// </summary>
    IEnumerable<MemoryRegion> Regions();
}
