/*
 * Immutable record holding Level, Exp and Hp plus a read-only Stats list; equality compares Stats
 * through the list's own Equals.
 */
using System.Collections.Generic;

namespace FE3HAccess.Game;

internal sealed record UnitStats(int Level, int Exp, int Hp, IReadOnlyList<int> Stats);
