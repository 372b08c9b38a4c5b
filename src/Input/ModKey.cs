/*
 * Fourteen key actions for the mod; Distance, the first, has value zero.
 */
namespace FE3HAccess.Input;

internal enum ModKey
{
    Distance,
    Scan,
    Terrain,
    Path,
    CategoryPrev,
    CategoryNext,
    ItemPrev,
    ItemNext,
    ItemFirst,
    ItemLast,
    AutoWalk,
    Repeat,
    HistoryBack,
    HistoryForward,
}
