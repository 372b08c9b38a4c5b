/*
 * Immutable record pairing a Panel value and a Gold pointer chain with two message references.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed record MoneyRule(
    ulong Panel, PointerChain Gold, MsgRef Word, MsgRef Unit)
{
    /// <summary>
    /// Init-only members below keep zero or null defaults when an initializer leaves them out.
    /// </summary>
    internal ulong ModeAt { get; init; }
    internal int RenownMode { get; init; }
    internal ulong AmountAt { get; init; }
    internal MsgRef? RenownWord { get; init; }
    internal MsgRef? Points { get; init; }
    internal PointerChain? Renown { get; init; }
}
