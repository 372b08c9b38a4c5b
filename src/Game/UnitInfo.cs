namespace FE3HAccess.Game;

/// <summary>The unit info screen's lines read from the persons and classes tables:
/// allegiance, crests and movement types.</summary>
internal static class UnitInfo
{
    /// <summary>The person's allegiance, named by the layout's allegiance texts.</summary>
    internal static string? Affiliation(BattleContext bc, int person)
    {
        // Negative values count as unset, and so does a missing allegiance text.
        if (Person(bc, person, "allegiance") is not (>= 0 and var index)
            || !bc.Layout.Texts.TryGetValue("allegiance", out var prefix)) return null;
        return bc.Msg(prefix.Plus(index));
    }

    /// <summary>Both crests joined with ", ", skipping unset ones, the no-crest value and
    /// those without a name; null when none is left.</summary>
    internal static string? Crests(BattleContext bc, int person, int noCrest)
    {
        if (!bc.Layout.Texts.TryGetValue("crest", out var prefix)) return null;
        var names = new List<string>();
        // Each crest is handled alone, so one unreadable or unnamed crest does not hide the other.
        foreach (var field in new[] { "crest1", "crest2" })
        {
            // An unset or negative crest, or the no-crest number, is left out.
            if (Person(bc, person, field) is not (>= 0 and var index) || index == noCrest) continue;
            if (bc.Msg(prefix.Plus(index)) is { } name) names.Add(name);
        }
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    /// <summary>The move types the class gives: the names of the set bits of its
    /// classType field, joined with ", ".</summary>
    internal static string? MoveTypes(BattleContext bc, int cls, int typeBits)
    {
        // Throws if the layout has no classes table; only a missing classType field or moveTypes
        // text yields null.
        var table = bc.Layout.Tables["classes"];
        if (!table.Fields.TryGetValue("classType", out var field)
            || !bc.Layout.Texts.TryGetValue("moveTypes", out var prefix)
            || cls < 0 || cls >= table.Count || !table.Chain.TryResolve(bc.Mem, bc.Main, out var at)
            || BattleReader.Read(bc.Mem, at + (ulong)cls * table.Stride + field.Offset, field.Type) is not { } bits)
            return null;
        var labels = new List<string>();
        // Bit x names move type x: bits 0 and 2 set give the texts at prefix + 0 and prefix + 2.
        for (var x = 0; x < typeBits; x++)
            if ((bits & 1L << x) != 0 && bc.Msg(prefix.Plus(x)) is { } name) labels.Add(name);
        return labels.Count == 0 ? null : string.Join(", ", labels);
    }

    /// <summary>
    /// One field of a person's row, or null when the person is out of range or the field is not in
    /// the layout.
    /// </summary>
    private static int? Person(BattleContext bc, int person, string field)
    {
        var table = bc.Layout.Tables["persons"];
        if (person < 0 || person >= table.Count || !table.Fields.TryGetValue(field, out var f)
            || !table.Chain.TryResolve(bc.Mem, bc.Main, out var at)) return null;
        // The value read is cast to int as is.
        return BattleReader.Read(bc.Mem, at + (ulong)person * table.Stride + f.Offset, f.Type) is { } n ? (int)n : null;
    }
}
