using FE3HAccess.Memory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>
/// Where the joysticks land in the console's NPAD record.
/// </summary>
/// <param name="Npad">Pointer chain to the NPAD record.</param>
/// <param name="Lifos">LIFO indexes.</param>
/// <param name="Count">Offset of the total-entries counter, relative to the latest entry.</param>
/// <param name="Latest">Offset of the latest-entry index, relative to the latest entry.</param>
/// <param name="Entries">Offset of the entry list start, relative to the latest entry.</param>
/// <param name="EntryStride">Size of one entry, in bytes.</param>
/// <param name="RightX">Offset of the right joystick X within an entry.</param>
internal sealed record WalkStickLayout(PointerChain Npad, IReadOnlyList<ulong> Lifos,
    ulong Count, ulong Latest, ulong Entries, ulong EntryStride, ulong RightX)
{
    /// <summary>
    /// Unlike RightX this offset is optional and stays null when the left stick's place is unknown.
    /// </summary>
    internal ulong? LeftX { get; init; }
}

/// <summary>
/// Where the scan found party member addresses.
/// </summary>
/// <param name="Table">People table pointer chain.</param>
/// <param name="Slots">Count of named slots.</param>
/// <param name="Stride">Bytes between slot records.</param>
/// <param name="Record">Offset within a slot of the record pointer.</param>
/// <param name="Position">Offset within that record of the position.</param>
/// <param name="Person">Offset within that record of the character model pointer.</param>
internal sealed record WalkPeople(PointerChain Table, int Slots, ulong Stride, ulong Record, ulong Position, ulong Person)
{
    /// <summary>
    /// These nullable offsets stay null until known, which keeps "unknown" apart from a real offset
    /// of zero.
    /// </summary>
    internal ulong? Entry { get; init; }
    internal ulong? Yaw { get; init; }
    /// <summary>
    /// Both ends of each range are inclusive, so (5, 9) covers ids 5 through 9. An empty list makes
    /// Crowd false for every id, so nobody counts as crowd until ranges are known.
    /// </summary>
    internal IReadOnlyList<(int Start, int End)> NamedNames { get; init; } = Array.Empty<(int, int)>();

    /// <summary>True when named-name ranges are known and the name id falls outside all of them.</summary>
    internal bool Crowd(long nameId) => NamedNames.Count > 0 &&
        !NamedNames.Any(r => nameId >= r.Start && nameId <= r.End);

    internal ulong? Talk { get; init; }
    internal int TalkCount { get; init; }
    internal ulong Leader { get; init; }
    internal int NoLeader { get; init; }
    internal int LeaderSlots { get; init; }
    /// <summary>
    /// Same inclusive (Start, End) shape as NamedNames, and empty by default.
    /// </summary>
    internal IReadOnlyList<(int Start, int End)> TalkPersons { get; init; } = Array.Empty<(int, int)>();
    internal ulong? Line { get; init; }
    internal ulong? QuestFlags { get; init; }
    internal int QuestBits { get; init; }
    /// <summary>
    /// Null when no manager chain is known; ManagerRecords and ManagerSlots then keep their default
    /// of zero.
    /// </summary>
    internal PointerChain? Manager { get; init; }
    internal ulong ManagerRecords { get; init; }
    internal int ManagerSlots { get; init; }
    internal ulong? Active { get; init; }
    internal ulong? Floor { get; init; }
    internal ulong? Present { get; init; }
    /// <summary>
    /// The default of 0 names bit zero, so an unset value looks the same as bit zero.
    /// </summary>
    internal int PresentBit { get; init; }
    /// <summary>
    /// Defaults to an empty map rather than null, so lookups need no null check.
    /// </summary>
    internal IReadOnlyDictionary<int, string> Animals { get; init; } = new Dictionary<int, string>();
}
