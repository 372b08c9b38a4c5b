using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FE3HAccess.Memory;

/// <summary>Reads at guest addresses, which are offsets into Eden's address arena; an
/// address of 0 or one outside the arena reads nothing.</summary>
internal sealed class GuestMemory
{
    /// <summary>
    /// The arena is 2^39 bytes, the same size as the guest space the locator checks bases against.
    /// </summary>
    internal const ulong ArenaSize = 1UL << 39;

    private const int PageSize = 0x1000;

    private readonly IProcessMemory _proc;

    internal GuestMemory(IProcessMemory proc, ulong arenaBase)
    {
        _proc = proc;
        ArenaBase = arenaBase;
    }

    internal ulong ArenaBase { get; }

    /// <summary>Reads dest.Length bytes at a guest address; false when the range leaves the
    /// arena or the read fails.</summary>
    internal bool TryRead(ulong guest, Span<byte> dest)
    {
        // The length test is written as a subtraction so that guest plus length cannot overflow;
        // guest 0 is always rejected as a null address.
        if (guest == 0 || guest >= ArenaSize || (ulong)dest.Length > ArenaSize - guest)
        {
            return false;
        }
        return _proc.Read(ArenaBase + guest, dest);
    }

    internal bool TryReadU32(ulong guest, out uint value)
    {
        Span<byte> b = stackalloc byte[4];
        if (!TryRead(guest, b)) { value = 0; return false; }
        value = BinaryPrimitives.ReadUInt32LittleEndian(b);
        return true;
    }

    internal bool TryReadU64(ulong guest, out ulong value)
    {
        Span<byte> b = stackalloc byte[8];
        if (!TryRead(guest, b)) { value = 0; return false; }
        value = BinaryPrimitives.ReadUInt64LittleEndian(b);
        return true;
    }

    /// <summary>A pointer read at a guest address; false when it is 0 or outside the
    /// arena.</summary>
    internal bool TryReadPointer(ulong guest, out ulong ptr)
    {
        // A zero or out-of-arena pointer comes back as false with ptr set to 0, so callers can
        // follow pointers without checking them again.
        if (!TryReadU64(guest, out ptr) || ptr == 0 || ptr >= ArenaSize)
        {
            ptr = 0;
            return false;
        }
        return true;
    }

    /// <summary>A NUL-terminated string, up to maxBytes. Null when no terminator is found
    /// within maxBytes or a read fails.</summary>
    internal string? TryReadCString(ulong guest, int maxBytes, TextEncoding enc = TextEncoding.Utf8)
    {
        int unit = enc == TextEncoding.Utf16 ? 2 : 1;
        List<byte> data = new(128);
        Span<byte> buf = stackalloc byte[256];
        ulong cur = guest;
        while (data.Count < maxBytes)
        {
            // Each read stops at a page boundary, so a string that ends just before an unreadable
            // page is still read; at 0x1FF0 only 16 bytes are read before moving to 0x2000.
            int span = PageSize - (int)(cur & (PageSize - 1));
            int n = Math.Min(Math.Min(buf.Length, span), maxBytes - data.Count);
            // The count is rounded down to whole code units so a UTF-16 character is never split
            // between reads.
            n -= n % unit;
            // With UTF-16 and an odd maxBytes, one byte left rounds to 0 and the string is
            // reported unterminated.
            if (n <= 0) { return null; }
            var chunk = buf[..n];
            if (!TryRead(cur, chunk)) { return null; }
            for (int i = 0; i + unit <= n; i += unit)
            {
                // A UTF-16 terminator must be two zero bytes at an even offset from the start, so
                // a zero high byte of a character does not end the string.
                bool term = unit == 1 ? chunk[i] == 0 : chunk[i] == 0 && chunk[i + 1] == 0;
                if (term)
                {
                    data.AddRange(chunk[..i]);
                    return TextDecode.Decode(CollectionsMarshal.AsSpan(data), enc);
                }
            }
            data.AddRange(chunk);
            cur += (ulong)n;
        }
        return null;
    }
}
