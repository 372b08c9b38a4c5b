using System.Buffers.Binary;
using System.Text;
using FE3HAccess.Memory;

namespace FE3HAccess.Tests;

/// <summary>
/// A process for the memory code to read: bytes written at addresses, every other byte zero,
/// readable wherever a committed region covers the whole read. Without regions given it is one
/// committed region over the whole guest arena, so <c>new GuestMemory(fake, 0)</c> reads guest
/// addresses as they are written.
/// </summary>
internal sealed class FakeProcess : IProcessMemory
{
    private const int Page = 0x1000;
    private readonly Dictionary<ulong, byte[]> _pages = new();

    internal FakeProcess(params MemoryRegion[] regions) =>
        RegionList = regions.Length > 0 ? [.. regions]
            : [new MemoryRegion(0, GuestMemory.ArenaSize, MemConst.MEM_COMMIT, MemConst.MEM_PRIVATE)];

    /// <summary>What Regions() returns, in address order; tests may change it.</summary>
    internal List<MemoryRegion> RegionList { get; }

    public int ProcessId => Environment.ProcessId;
    public bool HasExited { get; set; }
    public IEnumerable<MemoryRegion> Regions() => RegionList;

    public bool Read(ulong address, Span<byte> dest)
    {
        if (!Readable(address, (ulong)dest.Length)) return false;
        for (int i = 0; i < dest.Length; i++)
        {
            ulong a = address + (ulong)i;
            dest[i] = _pages.TryGetValue(a / Page, out var p) ? p[a % Page] : (byte)0;
        }
        return true;
    }

    internal FakeProcess Write(ulong address, ReadOnlySpan<byte> bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            ulong a = address + (ulong)i;
            if (!_pages.TryGetValue(a / Page, out var p)) _pages[a / Page] = p = new byte[Page];
            p[a % Page] = bytes[i];
        }
        return this;
    }

    internal FakeProcess WriteU16(ulong address, ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); return Write(address, b); }
    internal FakeProcess WriteU32(ulong address, uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return Write(address, b); }
    internal FakeProcess WriteU64(ulong address, ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); return Write(address, b); }
    internal FakeProcess WritePtr(ulong address, ulong target) => WriteU64(address, target);
    internal FakeProcess WriteF32(ulong address, float v) => WriteU32(address, BitConverter.SingleToUInt32Bits(v));
    /// <summary>The text and its terminator.</summary>
    internal FakeProcess WriteUtf8(ulong address, string s) => Write(address, Encoding.UTF8.GetBytes(s + "\0"));
    internal FakeProcess WriteUtf16(ulong address, string s) => Write(address, Encoding.Unicode.GetBytes(s + "\0"));

    // Committed regions, joined where they touch, must cover the range.
    private bool Readable(ulong address, ulong length)
    {
        ulong at = address, end = address + length;
        if (length == 0) return true;
        foreach (var r in RegionList.Where(r => r.State == MemConst.MEM_COMMIT).OrderBy(r => r.Base))
        {
            if (r.Base > at) break;
            if (r.Base + r.Size > at) at = r.Base + r.Size;
            if (at >= end) return true;
        }
        return false;
    }

    public void Dispose() { }
}
