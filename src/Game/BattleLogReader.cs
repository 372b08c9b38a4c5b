using System;
using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Game;

/// <summary>
/// Reports the battle log as it appends, leaving out what is spoken elsewhere.
///
/// The log is a chain of records per turn. We hold a pointer to the node at the
/// cursor and follow it on every poll. When a chain ends, we move on to the next
/// turn's chain.
/// </summary>
internal sealed class BattleLogReader
{
    /// <summary>A step, which nothing is said about.</summary>
    private const int MoveType = 11;

    /// <summary>Stop a poll somewhere: a log this long is the game's, not ours.</summary>
    private const int MaxNodesAPoll = 256;

    private static readonly int[] FightTypes = [0, 1, 3, 15, 19, 29];

    private readonly Action<string> _say;
    private readonly Func<int, int, bool> _narrated;
    private int _turn;
    private ulong _node;  // chain traversal cursor, or 0 to (re)start at the turn's bucket head

    internal BattleLogReader(Action<string> say, Func<int, int, bool> narrated)
    {
        _say = say;
        _narrated = narrated;
    }

    internal void Reset() { _turn = 0; _node = 0; }

    internal void Update(BattleContext ctx, BattleSnapshot? s, bool pulse)
    {
        // Resetting here makes the next poll catch up silently.
        if (s == null || pulse) { Reset(); return; }
        var h = ctx.Layout.History;
        if (h == null || !h.Object.TryResolve(ctx.Mem, ctx.Main, out ulong obj)
            || !ctx.Mem.TryReadU32(obj + h.Turns, out uint latest))
            return;
        int count = (int)latest;
        if (count is < 1 or > 255) return; // garbage - don't walk it
        // On the first poll, or when the turn count drops because the battle restarted, walk to
        // the log's end without speaking so old events stay silent.
        if (_turn == 0 || count < _turn)
        {
            _turn = count;
            _node = 0;
            Walk(ctx, h, obj, count, say: false);
            return;
        }
        Walk(ctx, h, obj, count, say: true);
    }

    /// <summary>Follow each turn's chain until it ends, announcing what is new
    /// when asked to.</summary>
    private void Walk(BattleContext ctx, HistoryRule h, ulong obj, int latest, bool say)
    {
        var rec = new byte[0x30];
        // Nodes left over after the cap are read on later polls, since the cursor persists.
        for (int guard = 0; guard < MaxNodesAPoll; guard++)
        {
            // A non-zero cursor is followed through the link in its first eight bytes; otherwise
            // the turn's bucket head is read, e.g. turn 3 at Lists + 24.
            if (!(_node != 0 ? ctx.Mem.TryReadU64(_node, out ulong node)
                             : ctx.Mem.TryReadU64(obj + h.Lists + (ulong)((_turn & 255) * 8), out node)))
                return;
            // A null link, an unreadable node or a record from another turn ends this turn's
            // chain.
            if (node == 0 || !ctx.Mem.TryRead(node, rec) || BitConverter.ToInt16(rec, (int)h.Turn) != _turn)
            {
                // This turn's chain has ended - off to the next one.
                if (_turn >= latest) return;
                _turn++;
                _node = 0;
                continue;
            }
            _node = node;
            if (!say) continue;
            Handle(ctx, h, rec);
        }
    }

    private void Handle(BattleContext ctx, HistoryRule h, byte[] rec)
    {
        int phase = rec[h.Phase], type = rec[h.Type];
        int actor = rec[h.Unit1], target = rec[h.Unit2];
        if (type > 29 || type == MoveType) return;

        // In phase 0 only the fight records are spoken.
        if (phase == 0 && !FightTypes.Contains(type))
            return;

        if (_narrated(actor, target)) return;

        var units = BattleReader.AllUnits(ctx.Mem, ctx.Main, ctx.Layout);
        var bySlot = new Dictionary<int, BattleUnit>();
        foreach (var u in units) bySlot[u.Slot] = u;

        string? line = PulseHistory.Word(ctx, h, bySlot, null,
            BitConverter.ToInt16(rec, (int)h.Turn), BitConverter.ToInt16(rec, (int)h.Seq),
            phase, type, actor, rec[h.Id], target, BitConverter.ToUInt16(rec, (int)h.Value));
        if (line != null) _say(line);
    }
}
