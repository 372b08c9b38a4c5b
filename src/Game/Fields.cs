using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Named numeric fields of one layout entry, failing with the entry's
/// location when a required field is missing or out of range.
/// </summary>
sealed class Fields
{
        private readonly IReadOnlyDictionary<string, ulong> _v;
        private readonly string _where;

        internal Fields(IReadOnlyDictionary<string, ulong> v, string where)
        {
                _v = v;
                _where = where;
        }

        internal ulong this[string name]
        {
                get
                {
                        if (!_v.TryGetValue(name, out ulong value))
                        {
                                // The message carries the entry's location, so a bad layout names
                                // the exact entry that failed.
                                throw new FormatException($"layout: {_where} needs '{name}'");
                        }

                        return value;
                }
        }

        internal int Int(string name)
        {
                // The value is read twice, once to check and once to convert. Because of the
                // check, the cast below never wraps to a negative int.
                if (this[name] > int.MaxValue)
                {
                        throw new FormatException($"layout: {_where}.{name} is too large");
                }

                return (int)this[name];
        }

        /// <summary>
        /// Lets callers test for optional fields without the throwing indexer.
        /// </summary>
        internal bool Has(string name) => _v.ContainsKey(name);

        internal IEnumerable<string> Names => _v.Keys;
}

sealed record ArtsRule(
    int Mode,
    MsgRef Names,
    MsgRef Descriptions,
    PointerChain Table,
    ulong Stride,
    ulong Might,
    ulong Hit,
    ulong Crit,
    ulong Avoid,
    ulong Cost);

/// <summary>
/// Holds when the byte at At equals Value.
/// </summary>
sealed record WhenRule(PointerChain At, int Value);

/// <summary>
/// Entry n sits at Table + n*Stride, with its name id at NameId; names
/// resolve through Names, and the player's name is read from PlayerName.
/// </summary>
sealed record PersonTable(
    PointerChain Table,
    int Count,
    ulong Stride,
    ulong NameId,
    MsgRef Names,
    PointerChain PlayerName);
