using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// What the game holds about a monster unit: its barrier, its abilities and
/// its HP bars.
/// </summary>
internal static class Monster
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// The monster's barrier, barrier abilities and latent abilities. Each part
    /// has a head, its entries, and whether the entries join with commas.
    /// </summary>
    internal static IReadOnlyList<(string, IReadOnlyList<string>, bool)> Parts(BattleContext ctx, BattleUnit u)
    {
        // Without a monster rule in the layout, or with an unreadable number or record, the unit
        // gets no parts at all.
        MonsterRule r = ctx.Layout.Monsters;
        if (r is null || Number(ctx, r, u) is not { } monster ||
            Record(ctx, r, monster) is not { } record)
            return [];

        List<(string, IReadOnlyList<string>, bool)> parts = [];
        string? barrier = Word("barrier");
        if (barrier is not null && ctx.Msg(r.BarrierNames.Plus(monster)) is { } set)
            parts.Add((barrier, u.Size > 1
                ? [set, string.Create(C, $"on {u.BarrierCount} of {u.Size * u.Size} squares")]
                : [set], true));

        // Slots holding a value from the rule's None set are empty and are skipped, as are ids
        // with no message.
        List<string> listed = [];
        for (int i = 0; i < r.BarrierAbilityCount; i++)
            if (U8(ctx, record + r.BarrierAbilities + (ulong)i) is { } b && !r.None.Contains(b) &&
                ctx.Msg(r.AbilityNames.Plus(b)) is { } word)
                listed.Add(word);
        if (listed.Count > 0 && Word("barrierAbility") is { } head)
            parts.Add((head, listed, false));

        if (U8(ctx, record + r.Bars) is not { } trigger)
            return parts;
        // The bars this fight opened with: the trigger is measured in them.
        int? opened = ctx.HpBars(u) is { } got ? trigger - got : null;
        List<string> latent = [];
        for (int i = 0; i < r.LatentCount; i++)
        {
            // An ability whose need is at or above the trigger can never come on, so it is left
            // out.
            if (U8(ctx, record + r.Latent + (ulong)i) is not { } ability ||
                r.None.Contains(ability) ||
                U8(ctx, record + r.LatentNeed + (ulong)i) is not { } need ||
                need >= trigger ||
                ctx.Msg(r.AbilityNames.Plus(ability)) is not { } name)
                continue;
            // With a trigger of 5 and a need of 2, the ability starts at 3 bars left.
            int left = trigger - need;
            // When the bars are unreadable the name is given alone; once the opening bars reach
            // the need, the ability is on.
            latent.Add(opened is not { } o
                ? name
                : o < need
                    ? string.Create(C, $"{name}, at {left} HP bar{(left == 1 ? "" : "s")} left")
                    : $"{name}, active");
        }

        if (latent.Count > 0 && Word("latent") is { } lh)
            parts.Add((lh, latent, false));
        return parts;

        // A head whose word is missing drops its whole part, even when it has entries.
        string? Word(string which) =>
            r.Words.TryGetValue(which, out MsgRef id) ? ctx.Msg(id) : null;
    }

    /// <summary>
    /// The parts joined for speech. Null when there are none.
    /// </summary>
    internal static string? Words(BattleContext ctx, BattleUnit u)
    {
        // Barrier parts join their entries with commas, ability lists with semicolons, and then
        // all parts join through MenuView.
        IReadOnlyList<(string Head, IReadOnlyList<string> Listed, bool Joined)> parts = Parts(ctx, u);
        return parts.Count == 0
            ? null
            : MenuView.Join([.. parts.Select(p => $"{p.Head}: {string.Join(p.Joined ? ", " : "; ", p.Listed)}")]);
    }

    private static int? U8(BattleContext ctx, ulong at) =>
        BattleReader.Read(ctx.Mem, at, FieldType.U8) is { } v ? (int)v : null;

    /// <summary>
    /// The monster's HP percentage from its record's table, indexed by the bars
    /// spent plus a step for the difficulty. It uses the bars this fight opened
    /// with unless they are supplied. Null where anything is unreadable.
    /// </summary>
    internal static int? HpPercent(BattleContext ctx, BattleUnit u, int? barsLeft = null)
    {
        MonsterRule r = ctx.Layout.Monsters;
        if (r is null || r.Difficulty is not { } d ||
            Number(ctx, r, u) is not { } n ||
            Record(ctx, r, n) is not { } record ||
            U8(ctx, record + r.Bars) is not { } bars ||
            (barsLeft is { } b ? b : ctx.HpBars(u)) is not { } opened ||
            !d.TryResolve(ctx.Mem, ctx.Main, out ulong at) ||
            U8(ctx, at) is not { } diff)
            return null;
        // The game clamps what it adds for a tougher fight at 3.
        int i = Math.Min(r.PercentCount - 1, Math.Max(0, bars - opened + r.DifficultyStep * Math.Min(diff, 3)));
        // Each table entry is two bytes, and a zero percentage counts as unreadable.
        return BattleReader.Read(ctx.Mem, record + r.HpPercents + (ulong)i * 2, FieldType.U16) is { } pct && pct > 0
               ? (int)pct
               : null;
    }

    /// <summary>
    /// The monster entry's number, read for the unit's class from the class
    /// table.
    /// </summary>
    private static int? Number(BattleContext ctx, MonsterRule r, BattleUnit u)
    {
        BattleTable t = ctx.Layout.Tables["classes"];
        // The class must lie inside the class table, and the monster number within the rule's
        // maximum.
        return u.Class >= 0 && u.Class < t.Count &&
               t.Fields.TryGetValue("monster", out BattleField f) &&
               t.Chain.TryResolve(ctx.Mem, ctx.Main, out ulong classes) &&
               BattleReader.Read(ctx.Mem, classes + (ulong)u.Class * t.Stride + f.Offset, f.Type) is { } value &&
               value >= 0 && value <= r.Max
            ? (int)value
            : null;
    }

    /// <summary>
    /// Where the numbered monster's record sits: its slot in the game's table
    /// when the count in the section says there is one, else the table's first
    /// slot. An empty slot falls back to the first slot's record.
    /// </summary>
    private static ulong? Record(BattleContext ctx, MonsterRule r, int n)
    {
        // A zero section means no monster manager exists yet.
        if (!r.Manager.TryResolve(ctx.Mem, ctx.Main, out ulong section) || section == 0 ||
            !ctx.Mem.TryReadPointer(section + r.Count, out ulong container) ||
            !ctx.Mem.TryReadU32(container + 4, out uint count))
            return null;
        ulong table = section + r.Entries;
        // The cast to uint sends a negative n to the first slot along with any n past the count.
        ulong entry = (uint)n < count ? table + (ulong)n * r.Stride : table;
        if (ctx.Mem.TryReadPointer(entry + r.RecordAt, out ulong slot) && slot != 0)
            return slot;
        return ctx.Mem.TryReadPointer(table + r.RecordAt, out ulong first) && first != 0
            ? first
            : null;
    }
}
