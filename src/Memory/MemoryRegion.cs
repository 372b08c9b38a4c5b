using System;

namespace FE3HAccess.Memory;

/// <summary>A virtual-memory region as plain data, so the arena locator is a pure function
/// over a snapshot and testable without a process.</summary>
internal readonly record struct MemoryRegion(ulong Base, ulong Size, uint State, uint Type);
