using System.Globalization;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Everything the battle announcer needs to read the running session, gathered once per announce call.
/// </summary>
internal sealed class BattleContext(GuestMemory mem, ulong main, BattleLayout layout, PointerChain? uiText,
    HpTracker? hp = null)
{
    internal GuestMemory Mem { get; } = mem;
    internal ulong Main { get; } = main;
    internal BattleLayout Layout { get; } = layout;
    internal PointerChain? UiText { get; } = uiText;
    internal HpTracker? Hp { get; } = hp;

    /// <summary>A string-table entry with the game's name escape left in, for substituting into another line.</summary>
    internal string? Raw(MsgRef r) =>
        UiText?.TryResolve(Mem, Main, out var text) == true
            ? GameText.Msg(Mem, text, r.Table, r.Entry)
            : null;

    internal string? Msg(MsgRef r) => GameText.Clean(Raw(r));

    internal string? UnitName(BattleUnit u) =>
        PersonName(u.Person) ?? Msg(Layout.Texts["person"].Plus(u.Name));

    internal string? PersonName(int person)
    {
        // Persons 0 and 1 take the player's own chosen name when that name can be read.
        if (person is 0 or 1 && Layout.PlayerName.TryResolve(Mem, Main, out ulong p) &&
            GameText.Clean(Mem.TryReadCString(p, 64)) is { } n)
            return n;
        var persons = Layout.Tables["persons"];
        // Each person's name id sits at the row stride times the index plus the field offset. A
        // name id of 0 or below gives no name.
        return person >= 0 && person < persons.Count
            && persons.Chain.TryResolve(Mem, Main, out ulong pt)
            && persons.Fields["nameId"] is var pn
            && BattleReader.Read(Mem, pt + (ulong)person * persons.Stride + pn.Offset, pn.Type) is { } v
            && v > 0
            ? Msg(Layout.Texts["person"].Plus((int)v))
            : null;
    }

    internal string? ClassName(BattleUnit u) => Msg(Layout.Texts["class"].Plus(u.Class));

    internal string? TerrainName(int terrain) => Msg(Layout.Texts["terrain"].Plus(terrain));

    /// <summary>The unit's stored HP bar count, where the rebuild keeps one.</summary>
    internal int? HpBars(BattleUnit u) =>
        Layout.Tables["units"].Fields.ContainsKey("hpBars")
        && BattleReader.UnitField(Mem, Main, Layout, u.Slot, "hpBars") is { } b
            ? (int)b
            : null;

    /// <summary>A hidden bar the cap is measured in, when there is one worth naming.</summary>
    internal string? BarsWords(BattleUnit u) =>
        HpBars(u) is { } b && b > 1
            ? string.Create(CultureInfo.InvariantCulture, $"{b} HP bars")
            : null;

    /// <remarks>A unit override, or else the class bonus, is added before a monster's percentage applies.</remarks>
    internal int MaxHp(BattleUnit u, int? bars = null)
    {
        int b = u.BaseHp;
        var cls = Layout.Tables["classes"];
        // When the unit's override flag is set, the override replaces the class bonus.
        if (Layout.Tables["units"].Fields.ContainsKey("hpBonusOn")
            && BattleReader.UnitField(Mem, Main, Layout, u.Slot, "hpBonusOn") is { } on && on != 0
            && BattleReader.UnitField(Mem, Main, Layout, u.Slot, "hpBonus") is { } bo)
            b += (int)bo;
        else if (u.Class is var cc && cc >= 0 && cc < cls.Count
            && cls.Chain.TryResolve(Mem, Main, out ulong cb)
            && cls.Fields["hpBonus"] is var cf)
            b += (int)BattleReader.Read(Mem, cb + (ulong)cc * cls.Stride + cf.Offset, cf.Type).GetValueOrDefault();
        if (Monster.HpPercent(this, u, bars) is { } h && Layout.Monsters is { } rule)
        {
            // Monster HP is the percentage of the boosted base, capped by the rule. A base of 60
            // at 150 percent gives 90.
            int mh = Math.Min(rule.HpCap, b * h / 100);
            // When no bar count is given, the current HP is kept as the floor, so a reading never
            // drops below the HP already shown.
            return bars == null ? Math.Max(mh, u.Hp) : mh;
        }
        // The highest HP seen for the slot is used as the floor, so healing past the computed base
        // still fits under the maximum.
        return Math.Max(b, Hp?.Seen(u.Slot) ?? 0);
    }

    /// <summary>The phase banner, with the game's turn counter filled in.</summary>
    internal string? PhaseWords(int phase, int turn) =>
        Banner(phase) is { } w ? MenuView.Join(w, GameText.Clean(Raw(Layout.Texts["turn"])?.Replace(
            "\x1B%d1", turn.ToString(CultureInfo.InvariantCulture)))) : null;

    /// <remarks>Only the player's phase carries the turn count.</remarks>
    internal string? PhaseLine(BattleSnapshot s)
    {
        if (Banner(s.Phase) is not { } line)
            return null;
        // Only phase 0 gets the turn count appended to its banner.
        return s.Phase != 0 ? line : MenuView.Join(line,
            GameText.Clean(Raw(Layout.Texts["turn"])?.Replace("\x1B%d1", s.Turn.ToString(
                CultureInfo.InvariantCulture))));
    }

    private string? Banner(int phase)
    {
        // Phase 3 uses the third army's own name when the game's strings have one.
        if (phase == 3 && TeamWord(3) is { } third)
            return third + " Phase";
        return Msg(Layout.Texts["phase"].Plus(phase)) is not { } p ? null
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.ToLowerInvariant());
    }

    /// <summary>The name the game's own strings give a squad, where there is one.</summary>
    internal string? TeamWord(int team) => team switch
    {
        2 => "ally",
        3 => Layout.Texts.TryGetValue("thirdArmy", out var r) ? Msg(r) : null,
        _ => null,
    };
}
