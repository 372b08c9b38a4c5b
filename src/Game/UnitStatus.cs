namespace FE3HAccess.Game;

/// <summary>
/// Which bad statuses a unit is carrying.
///
/// <para>
/// Each unit record carries a little bit-field: for every status the game
/// can put on a unit, one bit, set while the unit has it. The bits are
/// named from the game's own status texts.
/// </para>
/// </summary>
internal static class UnitStatus {
    /// <summary>Bit numbers set for a unit slot, or null where the layout doesn't describe it.</summary>
    internal static IReadOnlyList<int>? Of(BattleContext ctx, int slot) {
        BattleTable? table = ctx.Layout.Tables["units"];
        NumbersRule? numbers = ctx.Layout.Numbers;
        if (numbers is null || !table.Fields.TryGetValue("status", out BattleField field)
            || !table.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong tableBase)) {
            return null;
        }
        // The width comes from the layout, so a build with more statuses only needs a bigger
        // count; zero bytes gives an empty list, not null.
        var bytes = new byte[numbers.Int("statusBytes")];
        // The record for a slot sits stride bytes past the previous one, so slot 3 with a stride
        // of 0x40 and a status offset of 0x10 reads at tableBase + 0xD0.
        if (!ctx.Mem.TryRead(tableBase + (ulong)slot * table.Stride + field.Offset, bytes)) {
            return null;
        }
        var set = new List<int>();
        for (int i = 0; i < bytes.Length * 8; i++) {
            // Bits run least significant first within each byte, so bit 9 is the second bit of the
            // second byte.
            if ((bytes[i / 8] >> (i % 8) & 1) != 0) {
                set.Add(i);
            }
        }
        return set;
    }

    /// <summary>The status names the game has for those bits.</summary>
    internal static IReadOnlyList<string> Names(BattleContext ctx, int slot) {
        if (!ctx.Layout.Texts.TryGetValue("status", out MsgRef names)
            || Of(ctx, slot) is not { } set) {
            return [];
        }
        var list = new List<string>();
        foreach (int n in set) {
            if (Name(ctx, names, n) is { } name) {
                list.Add(name);
            }
        }
        return list;
    }

    /// <summary>
    /// The statuses sentence-ready: each name with what it does when the
    /// game itself says.
    /// </summary>
    internal static string Sentences(BattleContext ctx, int slot)
        => MenuView.Join([.. Described(ctx, slot)]);

    /// <summary>
    /// Each status the unit has: name, then its effect where the game writes
    /// one next to it.
    /// </summary>
    internal static IReadOnlyList<string> Described(BattleContext ctx, int slot) {
        if (!ctx.Layout.Texts.TryGetValue("status", out MsgRef names)
            || Of(ctx, slot) is not { } set) {
            return [];
        }
        // Descriptions are optional: without that table each status is just its name.
        MsgRef? descriptions = ctx.Layout.Texts.TryGetValue("statusDescription", out var d)
            ? d : null;
        var list = new List<string>();
        foreach (int n in set) {
            if (Name(ctx, names, n) is not { } name) {
                continue;
            }
            string? desc = descriptions is { } dd ? ctx.Msg(dd.Plus(n)) : null;
            // A dash or empty description means the game has no effect text, so only the name is
            // spoken.
            list.Add(string.IsNullOrEmpty(desc) || desc == "-" ? name : name + ": " + desc);
        }
        return list;
    }

    internal static string? Name(BattleContext ctx, MsgRef names, int n) {
        string? name = ctx.Msg(names.Plus(n));
        // The game fills unused name slots with a dash or nothing; those bits are dropped rather
        // than read out.
        return name is { Length: > 0 } and not "-" ? name : null;
    }
}
