using System;
using System.Collections.Generic;
using System.Globalization;

namespace FE3HAccess.Game;

/// <summary>
/// One line of the battle log: its turn, phase and text.
/// </summary>
internal sealed record PulseEntry(int Turn, int Phase, string Text);

internal static class PulseHistory
{
    internal const int MaxNodes = 4096;
    internal const int MaxTurns = 255;
    internal const int PhaseStart = 29;

    /// <summary>
    /// The battle log in order. Each turn bucket holds a linked list of
    /// nodes; one pass over the buckets up to the current turn reads them
    /// all. Any failed read returns null.
    /// </summary>
    internal static IReadOnlyList<PulseEntry>? Entries(BattleContext ctx, Func<int, string?>? itemName = null)
    {
        HistoryRule h = ctx.Layout.History;
        if (h is null || !h.Object.TryResolve(ctx.Mem, ctx.Main, out ulong pulse) || !ctx.Mem.TryReadU32(pulse + h.Turns, out var now)) return null;
        int current = (int)now;
        // Turns are valid from 1 to 255. Anything else is treated as an unreadable log.
        if (current is < MaxTurns - 254 or > MaxTurns) return null;
        Dictionary<int, BattleUnit> units = [];
        foreach (BattleUnit u in BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout)) units[u.Slot] = u;
        List<PulseEntry> entries = [];
        for (int turn = MaxTurns - 254; turn <= current; turn++)
        {
            // A failed read of a bucket head is a torn snapshot.
            if (!ctx.Mem.TryReadU64(pulse + h.Lists + (ulong)(turn & 0xFF) * 8, out ulong node)) return null;
            while (node != 0)
            {
                // The cap counts entries across all turns, not per turn.
                if (entries.Count >= MaxNodes) return null; // malformed node list; never spin
                // Each node is 48 bytes. Its first 8 bytes link to the next node.
                byte[] raw = new byte[48];
                if (!ctx.Mem.TryRead(node, raw)) return null;
                // A node from another turn ends the whole read and keeps what was gathered so far.
                if (BitConverter.ToInt16(raw, (int)h.Turn) != turn) return entries.Count > 0 ? entries : null;
                int seq = BitConverter.ToInt16(raw, (int)h.Seq);
                int phase = raw[h.Phase];
                int type = raw[h.Type];
                string? line = Word(ctx, h, units, itemName, turn, seq, phase, type, raw[h.Unit1], raw[h.Id], raw[h.Unit2], BitConverter.ToUInt16(raw, (int)h.Value));
                if (line is null) return null; // a torn node, not an empty round
                entries.Add(new(turn, phase, line));
                node = BitConverter.ToUInt64(raw, 0);
            }
        }
        // An empty log gives null, the same as a failed read.
        return entries.Count > 0 ? entries : null;
    }

    /// <summary>Who acted and what they did, from the game's own message table.</summary>
    internal static string? Word(BattleContext ctx, HistoryRule h, IReadOnlyDictionary<int, BattleUnit> units, Func<int, string?>? itemName, int turn, int seq, int phase, int type, int unit1, int id, int unit2, int value)
    {
        string? Aux(string name) => ctx.Raw(h.Texts[name]);
        // A name from one of the message lists, indexed by the node's id.
        string? Listed(string names) => ctx.Msg(h.Names[names].Plus(id));
        // Types above 29 mark a phase. The first node of turn 1 gets the fight's opening line
        // instead.
        if (type > PhaseStart)
        {
            // A phase marker; the very first one of the fight has its own line.
            return GameText.Clean(turn == 1 && seq == 0 ? Aux("fight") : ctx.Raw(h.Texts["began"].Plus(phase)));
        }
        string? a = Name(ctx, units, unit1);
        // An actor that cannot be named fails the entry, and with it the whole log.
        if (a == null) return null;
        switch (type)
        {
            case 5:
            {
                // Item lines need the item name lookup. Without it, the entry fails.
                string? what = itemName?.Invoke(value);
                return what != null ? Fill(Aux("usedItem"), what) : null;
            }
            case 9:
            {
                string? what = itemName?.Invoke(value);
                return what != null ? Fill(Aux("chest"), what) : null;
            }
            case 19:
            {
                string? move = Listed("gambits");
                return move != null ? Fill(Aux("usedName"), move) : null;
            }
            case 29:
            {
                string? move = Listed("monsterArts");
                return move != null ? Fill(Aux("usedName"), move) : null;
            }
        }
        // The action itself, in the game's own words.
        string? act = type switch
        {
            1 => Listed("arts") is { } name ? Fill(Aux("usedArt"), name) : Fill(Aux("tookAction")),
            2 => Fill(Aux("dance")),
            3 => Listed("spells") is { } name ? Fill(Aux("usedSpell"), name) : Fill(Aux("tookAction")),
            11 => Fill(id != 0 ? Aux("moved") : Aux("waited")),
            23 => Fill(Aux("rally")),
            24 => Fill(Aux("steal")),
            26 => ctx.PersonName(0) is { } holder ? GameText.Clean(Aux("sothis")?.Replace("\x1B%s1", holder)) : null,
            _ => Fill(Aux("tookAction")),
        };
        // The value packs the outcome in its last two digits and a number above them. For 1503,
        // outcome 3 ("dealt") has the number 15.
        int outcome = value % 100, n = value / 100;
        // Outcomes outside 1 to 4 leave only the action line.
        if (outcome is < 1 or > 4) return act;
        string? target = Name(ctx, units, unit2);
        if (target == null) return null;
        return outcome switch
        {
            1 => Team(ctx, units, unit2) == BattleReader.TeamPlayer
                ? Said("fell", target, "")
                : Said("defeated", a, target),
            2 => Team(ctx, units, unit1) == BattleReader.TeamPlayer
                ? Said("fell", a, "")
                : Said("defeated", target, a),
            3 => Said("dealt", a, target),
            _ => Said("restored", a, target),
        };

        string? Fill(string? template, string? s2 = null, int? d1 = null)
        {
            if (template == null) return null;
            // The actor always fills %s1. A missing s2 or d1 becomes empty text.
            string output = template
                .Replace("\x1B%s1", a).Replace("\x1B%s2", s2 ?? "");
            string number = d1?.ToString(C) ?? "";
            return GameText.Clean(output.Replace("\x1B%d1", number));
        }

        string? Said(string name, string s1, string s2)
            => GameText.Clean(Aux(name)?.Replace("\x1B%s1", s1).Replace("\x1B%s2", s2).Replace("\x1B%d1", n.ToString(C)));
    }

    /// <summary>The unit's name, or the person's name of an adjutant slot.</summary>
    private static string? Name(BattleContext ctx, IReadOnlyDictionary<int, BattleUnit> units, int slot)
    {
        if (units.TryGetValue(slot, out var u)) return ctx.UnitName(u);
        // Adjutant slots span [start, start + count) and are named through their person record.
        if (ctx.Layout.AdjutantSlots is (int start, int count) && slot >= start && slot < start + count
            && BattleReader.RecordOfSlot(ctx.Mem, ctx.Main, ctx.Layout, slot) is { } record)
        {
            BattleField p = ctx.Layout.Tables["units"].Fields["person"];
            return BattleReader.Read(ctx.Mem, record + p.Offset, p.Type) is { } person
                ? ctx.PersonName((int)person) : null;
        }
        return null;
    }

    /// <summary>The unit's team, 0 for an adjutant slot, or null if unknown.</summary>
    private static int? Team(BattleContext ctx, IReadOnlyDictionary<int, BattleUnit> units, int slot)
        => units.TryGetValue(slot, out var u) ? u.Team
            : ctx.Layout.AdjutantSlots is (int start, int count) && slot >= start && slot < start + count ? 0 : null;

    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
}
