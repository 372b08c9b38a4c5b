/*
 * Immutable record of pointer chains, Fields and message references; Resources alone may stay
 * null.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

internal sealed record ForgeRule(
    PointerChain Recipes, PointerChain Owned, Fields Fields, MsgRef MaterialNames,
    MsgRef ForgeTitle, MsgRef RepairTitle, MsgRef Cost)
{
    internal MsgRef? Resources { get; init; }
}
