using System;
using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

/// Words for the numbers on the status screens: "Max HP 25", "HP 20, Str 4, Skl 3", "Atk. 14". A number with a
/// modifier reads as its base and the modifier, "17 + 2" or "10 minus 3", and every number uses invariant digits.
internal static class NumberWords
{
    /// The stats in the order the stats tab shows them.
    internal static readonly int[] TabStats = { 0, 1, 2, 3, 4, 5, 6, 8, 7 };
    /// The stats in the order the Information box shows them.
    internal static readonly int[] BoxStats = { 0, 1, 2, 3, 4, 5, 6, 8 };

    /// Combat statistics in the order the combat tab shows them.
    internal static readonly string[] TabCombat = { "atk", "hit", "crit", "avo", "as", "prt", "rsl", "rng" };
    /// Combat statistics in the order the Information box shows them.
    internal static readonly string[] BoxCombat = { "atk", "hit", "crit", "as", "prt", "rsl", "avo", "rng" };

    /// <summary>
    /// Invariant culture keeps the digits and minus sign the same whatever the player's regional
    /// settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// The named stats' numbers and their modifiers, each as the game words them; null when none is known.
    internal static string? Stats(BattleContext bc, Numbers n, IReadOnlyList<int> order, bool total = false, bool bonus = false)
    {
        var parts = new List<string>();
        foreach (int s in order)
        {
            string? part = Stat(bc, n, s, bonus);
            if (part != null) parts.Add(part);
        }
        // The total is only added when every listed stat is known, so a partial sum never reads as
        // the total.
        if (total && order.All(s => n.Stats[s] != null))
        {
            string? label = Label(bc, "total");
            if (label != null) parts.Add(string.Create(C, $"{label} {order.Sum(s => n.Stats[s]!.Value)}"));
        }
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// One stat's number and its modifier, in its own words, including the stat's own name: "HP 25", "Str 4".
    internal static string? Stat(BattleContext bc, Numbers n, int s, bool bonus = false)
    {
        if (n.Stats[s] is not int value
            || !bc.Layout.Texts.TryGetValue("statLabels", out var labels)
            || bc.Msg(labels.Plus(s)) is not string name) return null;
        // The bonus is applied only when the stat's index falls inside StatBonus, since that list
        // can be shorter than Stats.
        return $"{name} {Value(value, bonus && s < n.StatBonus.Count ? n.StatBonus[s] : null)}";
    }

    /// Combat statistics and their modifiers, each as the game words them; null when none is known.
    internal static string? Combat(BattleContext bc, Numbers n, IReadOnlyList<string> order, bool bonus = false)
    {
        // When bonuses are off, every modifier is dropped, so each figure reads as its plain
        // value.
        int? B(int? modifier) => bonus ? modifier : null;
        var parts = new List<string>();
        foreach (string key in order)
        {
            string? value = key switch
            {
                "atk" => Num(n.Atk, B(n.AtkBonus)),
                "hit" => Num(n.Hit, B(n.HitBonus)),
                "crit" => Num(n.Crit, B(n.CritBonus)),
                "avo" => Num(n.Avo, B(n.AvoBonus)),
                "as" => Num(n.As, B(n.AsBonus)),
                "prt" => Num(n.Prt, B(n.PrtBonus)),
                "rsl" => Num(n.Rsl, B(n.RslBonus)),
                "rng" => n.Range is var (min, max) ? min != max
                    ? string.Create(C, $"{min} to {max}")
                    : Num(max) : null,
                _ => null,
            };
            // A figure is skipped when either its value or its label is missing, so no bare number
            // or orphan label is spoken.
            if (value != null && Label(bc, key) is string label) parts.Add($"{label} {value}");
        }
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    private static string? Num(int? v, int? bonus = null) => v is not int value ? null : Value(value, bonus);

    /// A number's reading: "25", or its base and modifier, "17 + 2" or "10 minus 3".
    private static string Value(int v, int? bonus) => bonus is not (null or 0)
        ? bonus > 0 ? string.Create(C, $"{v - bonus} + {bonus}") : string.Create(C, $"{v - bonus} minus {-bonus.Value}")
        : v.ToString(C);

    /// A screen's own noun, straight off the layout.
    internal static string? Label(BattleContext bc, string name)
        => bc.Layout.Texts.TryGetValue(name, out var rule) ? bc.Msg(rule) : null;
}
