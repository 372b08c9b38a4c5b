/*
 * Reads a ring buffer of dialogue entries from guest memory: State finds the count and newest
 * slot, Read steps back from that slot, and Recent gathers entries oldest first.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal static class DialogueLog
{
    // (total messages ever, slot of the newest); total capped at the log's capacity.
    internal static (uint Total, int Newest)? State(GuestMemory mem, ulong mainBase,
        DialogueLayout d)
    {
        if (!mem.TryReadU32(mainBase + d.CountOffset, out uint count)
            || !mem.TryReadU32(mainBase + d.NextOffset, out uint next)) return null;
        uint cap = (uint)d.Capacity;
        // Adding cap before subtracting 1 keeps the unsigned math from underflowing, so with cap
        // 50, next 0 gives newest slot 49 and next 7 gives 6.
        return (Math.Min(count, cap), (int)(((next % cap) + cap - 1) % cap));
    }

    internal static ulong EntryAt(ulong mainBase, DialogueLayout d, int index)
        => mainBase + d.LogBase + (ulong)index * d.EntryStride;

    internal readonly record struct Entry(string Speaker, string Text, int? Line);

    // back: 0 = newest, capped by how many messages have been logged.
    internal static Entry? Read(GuestMemory mem, ulong mainBase, DialogueLayout d, int back)
    {
        (uint total, int newest) = State(mem, mainBase, d) ?? default;
        // If State fails, the default tuple makes total 0, so every request returns null.
        if (back < 0 || back >= total) return null;
        // Wraps backward around the ring: newest 2, back 5, cap 50 gives (-3 % 50 + 50) % 50 = 47.
        ulong a = EntryAt(mainBase, d, ((newest - back) % d.Capacity + d.Capacity) % d.Capacity);
        // A line number is kept only if the layout has an offset and the value read is below
        // 100,000.
        int? line = d.MsgIndexOffset is { } mo && mem.TryReadU32(a + mo, out uint m) && m < 100_000
            ? (int)m : null;
        return new Entry(
            GameText.Clean(mem.TryReadCString(a + d.SpeakerOffset, d.SpeakerMaxBytes, d.TextEncoding)),
            GameText.Clean(mem.TryReadCString(a + d.TextOffset, d.TextMaxBytes, d.TextEncoding)),
            line);
    }

    internal static List<Entry> Recent(GuestMemory mem, ulong mainBase, DialogueLayout d, int n)
    {
        var list = new List<Entry>();
        // Counts back down to 0 so the newest entry lands last, and entries that fail to read are
        // skipped, so the list can be shorter than n.
        for (int back = Math.Min(n, d.Capacity) - 1; back >= 0; back--)
            if (Read(mem, mainBase, d, back) is { } e) list.Add(e);
        return list;
    }
}
