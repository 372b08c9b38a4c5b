using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// How the name for the selected entry is decided. With only a Base,
/// an entry's name is Base + its id; an explicit Map replaces that
/// rule, and Extra names entries ahead of the Base fallback.
/// </summary>
sealed class NameRule
{
        /// <summary>
        /// The message an entry's id is added to.
        /// </summary>
        internal MsgRef? Base { get; init; }

        /// <summary>
        /// Explicit id to message map. When present it is the whole rule,
        /// keyed by entry id (see For).
        /// </summary>
        internal IReadOnlyDictionary<int, MsgRef>? Map { get; init; }

        /// <summary>
        /// Entries named by an explicit message. Consulted only when there
        /// is no Map, and before the Base fallback.
        /// </summary>
        internal IReadOnlyDictionary<int, MsgRef>? Extra { get; init; }
        internal IReadOnlyDictionary<int, string>? Literals { get; init; }
        /// <summary>
        /// Returns null for an id with no literal, and also when Literals itself is absent.
        /// </summary>
        internal string? Literal(int id) =>
            Literals is not null && Literals.TryGetValue(id, out var name)
                ? name : null;

        internal bool Person { get; init; }

        internal int? TutorialBase { get; init; }

        internal bool Tutorial { get; init; }

        internal MsgRef? For(int id)
        {
            // An explicit Map is the whole rule, so an id it lacks gets no name, even when Extra
            // or Base would cover it.
            if (Map is not null)
                return Map.TryGetValue(id, out MsgRef r) ? r : null;
            if (Extra is not null && Extra.TryGetValue(id, out MsgRef x)) return x;
            // With neither Map nor Base, every id outside Extra gets no name; the cast lets the
            // conditional type as a nullable MsgRef.
            return Base is { } b ? b.Plus(id) : (MsgRef?)null;
        }

        /// <summary>
        /// A row whose name rides on pool state rather than the id.
        /// Spoken where the byte at its When matches Value; every other
        /// case falls back to For(id).
        /// </summary>
        internal NameAlt? Alt { get; init; }

        /// <summary>
        /// The name for a row. With no Alt this is For(id). Falls back the
        /// same way when the alternative doesn't apply or the context can't
        /// answer (chain unresolved, byte unreadable).
        /// </summary>
        internal MsgRef? For(MenuContext ctx, int id)
        {
            NameAlt? alt = Alt;
            // The Map lookup runs first, so the chain is only resolved and the byte only read for
            // ids the alternative covers.
            if (alt is not null &&
                alt.Map.TryGetValue(id, out MsgRef r) &&
                alt.When.TryResolve(ctx.Mem, ctx.MainBase, out ulong a) &&
                ctx.U8(a) == alt.Value)
            {
                return r;
            }
            // Any failed test, including an unresolved chain or a byte that doesn't match, lands
            // here, so the result matches the id-only rule.
            return For(id);
        }
}

/// <summary>
/// A second name source for rows that depends on a byte in the pool
/// rather than on the id alone.
/// </summary>
sealed record NameAlt(PointerChain When, int Value,
    IReadOnlyDictionary<int, MsgRef> Map);
