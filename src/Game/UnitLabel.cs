namespace FE3HAccess.Game;

/// <summary>Who a map unit is, spoken: its name alone, unless another unit on the map
/// shares it; then its class after a comma, and its square as well when a namesake also
/// shares the class, or the square alone where the class has no name.</summary>
internal static class UnitLabel
{
    internal static string? Of(
        BattleContext ctx, BattleUnit u, IReadOnlyList<BattleUnit> units, int x, int y, bool withSquare = true)
    {
        if (ctx.UnitName(u) is not { } name) return null;
        // Only units on the map count as namesakes; the unit itself is left out by slot.
        var others = units.Where(o => o.OnMap && o.Slot != u.Slot && ctx.UnitName(o) == name).ToList();
        if (others.Count == 0) return name;
        // Squares are spoken from 1, so x = 0, y = 4 reads "at 1, 5"; the invariant culture keeps
        // the digits plain.
        var spot = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"at {x + 1}, {y + 1}");
        var ownClass = ctx.ClassName(u);
        // With no class name the square alone tells namesakes apart.
        if (ownClass is null) return withSquare ? $"{name} {spot}" : name;
        return withSquare && others.Any(o => o.Class == u.Class)
            ? $"{name}, {ownClass} {spot}" : $"{name}, {ownClass}";
    }
}
