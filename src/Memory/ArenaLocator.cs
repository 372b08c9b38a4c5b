using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FE3HAccess.Memory;

internal enum LocateKind { NotReady, VersionMismatch, Found }

internal readonly record struct LocateResult(LocateKind Kind, ulong ArenaBase, ulong MainBase);

/// <summary>Finds Eden's guest address arena in its process: a large run of non-free memory
/// whose mapped views hold the game's code, checked by fingerprints, with the module's base
/// taken from its relocations.</summary>
internal static class ArenaLocator
{
    /// <summary>The smallest run that can hold the arena.</summary>
    internal const ulong MinArenaSpan = 1UL << 38;

    /// <summary>A run with at least this many mapped views counts as the running game's.</summary>
    internal const int GameMappedViews = 64;

    /// <summary>The guest address space; a module's base lies below it.</summary>
    private const ulong GuestSpace = 1UL << 39;

    /// <param name="checks">The game build's code fingerprints, all of which must match at
    /// a mapped view.</param>
    /// <param name="relocs">Relocations that give the module's base once its code
    /// matched.</param>
    internal static LocateResult Locate(IProcessMemory proc, IReadOnlyList<CodeCheck> checks,
        IReadOnlyList<RelocCheck> relocs)
    {
        // sawLarge and sawCode together decide between a version mismatch and not ready when
        // nothing is found.
        bool sawLarge = false;
        bool sawCode = false;
        foreach (AddressSpan span in NonFreeSpans(proc.Regions()))
        {
            // Runs smaller than 2^38 bytes cannot hold the arena and are skipped without counting
            // toward either flag.
            if (span.Size < MinArenaSpan) { continue; }
            // A run with many mapped views is taken as a game that is running, even if none of its
            // views match the code.
            if (span.MappedStarts.Count >= GameMappedViews) { sawLarge = true; }
            foreach (ulong start in span.MappedStarts)
            {
                if (!CodeMatches(proc, start, checks)) { continue; }
                sawCode = true;
                // A base above the view's start would make the arena base underflow, so such a
                // match is passed over and the search goes on.
                if (TryGuestBase(proc, start, relocs, out ulong mainBase) &&
                    start >= mainBase)
                {
                    // The arena base is the host address of the module minus its guest base; for a
                    // view at 0x20000_100000 and base 0x100000 the arena starts at 0x20000_000000.
                    return new LocateResult(LocateKind.Found, start - mainBase, mainBase);
                }
            }
        }
        // Only a large, game-sized run with no matching code counts as a version mismatch; no such
        // run, or code that matched without a usable base, reads as not ready.
        return new LocateResult(sawLarge && !sawCode
            ? LocateKind.VersionMismatch : LocateKind.NotReady, 0, 0);
    }

    internal static bool CodeMatches(IProcessMemory proc, ulong moduleHost,
        IReadOnlyList<CodeCheck> checks)
    {
        // An empty list of fingerprints never matches, so a build without checks can never be
        // located.
        if (checks.Count == 0) { return false; }
        foreach (CodeCheck c in checks)
        {
            byte[] b = new byte[c.Length];
            if (!proc.Read(moduleHost + c.TextOffset, b) ||
                !SHA256.HashData(b).AsSpan().SequenceEqual(c.Sha256))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A module base that at least two relocations agree on: each stored word minus
    /// its addend, nonzero, page-aligned and inside the guest space.</summary>
    private static bool TryGuestBase(IProcessMemory proc, ulong moduleHost,
        IReadOnlyList<RelocCheck> relocs, out ulong mainBase)
    {
        // Votes guard against one stray word: a base needs two relocations that agree.
        var votes = new Dictionary<ulong, int>();
        Span<byte> raw = stackalloc byte[8];
        foreach (RelocCheck r in relocs)
        {
            if (!proc.Read(moduleHost + r.Offset, raw)) { continue; }
            ulong candidate = BitConverter.ToUInt64(raw) - r.Addend;
            votes[candidate] = votes.GetValueOrDefault(candidate) + 1;
        }
        foreach ((ulong h, int count) in votes)
        {
            // The first qualifying base in dictionary order is taken, so if two different bases
            // each get two votes, which one wins is not fixed.
            if (count >= 2 && h != 0 && h < GuestSpace && (h & 0xFFFUL) == 0)
            {
                mainBase = h;
                return true;
            }
        }
        mainBase = 0;
        return false;
    }

    /// <summary>The process's regions joined into runs of adjacent non-free memory, each
    /// with the starts of its mapped regions.</summary>
    private static IEnumerable<AddressSpan> NonFreeSpans(IEnumerable<MemoryRegion> regions)
    {
        AddressSpan? cur = null;
        foreach (MemoryRegion r in regions)
        {
            if (r.State == MemConst.MEM_FREE) { if (cur != null) { yield return cur; } cur = null; continue; }
            // A region that does not start where the run ends starts a new run, even without free
            // memory between them.
            if (cur == null || r.Base != cur.End)
            {
                if (cur != null) { yield return cur; }
                cur = new AddressSpan { Start = r.Base };
            }
            cur.End = r.Base + r.Size;
            if (r.Type == MemConst.MEM_MAPPED) { cur.MappedStarts.Add(r.Base); }
        }
        if (cur != null) { yield return cur; }
    }

    private sealed class AddressSpan
    {
        internal ulong Start, End;
        internal ulong Size => End - Start;
        internal readonly List<ulong> MappedStarts = [];
    }
}
