namespace FE3HAccess.Game;

/// <summary>
/// People and items the game's quest status table marks for this save. Requesters of quests
/// in the report or giver state are marked, and for quests in the active state, the people
/// the quest row names and the items it needs.
/// </summary>
internal sealed class QuestMarks
{
    const int MaxQuests = 256;

    readonly Dictionary<int, int> _rank = [];
    readonly Dictionary<int, string> _word = [];
    readonly HashSet<int> _items = [];

    /// <summary>Null when the rule has no marks or the tables cannot be read.</summary>
    internal static QuestMarks? Read(FE3HAccess.Memory.GuestMemory mem, ulong main, QuestRule r)
    {
        if (r.Marks is not var (targetsAt, targetCount, giver, active, receiver) ||
            !r.Status.TryResolve(mem, main, out var status) ||
            !r.Table.TryResolve(mem, main, out var table))
            return null;
        // Without a completed count in 1 to 256, 151 quests are read.
        var n = r.Completed?.Item2 is { } count and > 0 and <= MaxQuests ? count : 151;
        var st = new byte[n];
        // The whole table is read in one block of n records, so each field offset below must stay
        // inside a stride.
        var rec = new byte[n * (int)r.Stride];
        if (!mem.TryRead(status, st) || !mem.TryRead(table, rec))
            return null;
        var self = new QuestMarks();
        for (var q = 0; q < n; q++)
        {
            var s = st[q];
            var at = q * (int)r.Stride;
            // The receiver state marks rank 0 and the giver state rank 1; Mark keeps the lower, so
            // a report beats a giver and both beat an active quest.
            if (s == receiver || s == giver)
                self.Mark(BitConverter.ToUInt16(rec, at + (int)r.Requester),
                    s == receiver ? 0 : 1, s == receiver ? "quest report" : "quest giver");
            else if (s == active)
            {
                // Active quests mark each person slot at targetsAt with rank 2; 0xFFFF slots are
                // dropped in Mark.
                for (var i = 0; i < targetCount; i++)
                    self.Mark(BitConverter.ToUInt16(rec, at + (int)targetsAt + i * 2), 2, "quest");
                if (r.Needs is var (itemsAt, itemCount))
                    for (var i = 0; i < itemCount; i++)
                    {
                        var id = BitConverter.ToUInt16(rec, at + (int)itemsAt + i * 2);
                        if (id != 0xFFFF) self._items.Add(id);
                    }
            }
        }
        return self;
    }

    /// <summary>
    /// A person keeps the lowest rank seen; an equal or higher rank does not replace it.
    /// </summary>
    void Mark(int person, int rank, string word)
    {
        // A first sighting always records; later ones only with a strictly lower rank.
        if (person == 0xFFFF || (_rank.TryGetValue(person, out var have) && have <= rank)) return;
        _rank[person] = rank;
        _word[person] = word;
    }

    internal string? Person(int person) => _word.GetValueOrDefault(person);

    /// <summary>Item an active quest of this save needs.</summary>
    internal string? Item(int item) => _items.Contains(item) ? "quest item" : null;
}

/// <summary>
/// Announces quests that reach the completed state between two reads of the status table.
/// </summary>
internal sealed class QuestWatch
{
    byte[]? _last;

    /// <summary>Forgets the last read, so the next one only sets the baseline.</summary>
    internal void Reset() => _last = null;

    internal string? Update(MenuContext ctx)
    {
        // While a pause widget is up the baseline is dropped, so the first read after it only sets
        // a new one.
        if (ctx.Widgets.Any(w => ctx.ClassOf(w) is { Kind: WidgetKind.Pause }))
        {
            _last = null;
            return null;
        }
        // The first class with a quest rule supplies the table; without a completed state,
        // completion word or readable status bytes nothing is said.
        if (ctx.Layout.Classes.FirstOrDefault(k => k.Quests is not null) is not { } c ||
            c.Quests is not { } r ||
            r.Completed is not var (state, n, _) ||
            r.CompleteWord is not { } cw ||
            !r.Status.TryResolve(ctx.Mem, ctx.MainBase, out var s) ||
            ctx.Bytes(s, n) is not { } now)
            return null;
        var last = _last;
        _last = now;
        // More than two bytes changing at once is not a single quest finishing:
        // such a read only sets the new baseline and says nothing.
        if (last is null || Enumerable.Range(0, n).Count(q => now[q] != last[q]) > 2)
            return null;
        var changed = Enumerable.Range(0, n)
            .Where(q => now[q] == state && last[q] != state && last[q] != 0).ToList();
        if (changed.Count == 0) return null;
        IEnumerable<string> bits = changed.Select(q =>
        {
            var p = QuestList.Parts(ctx, c, q);
            if (p is null) return null;
            // Quests in TableRewards are announced by name only, without their reward text.
            return r.TableRewards.Contains(q) ? p.Name : MenuView.Join(p.Name, p.Rewards);
        });
        // Null parts from unreadable quests are passed to Join with the rest.
        return MenuView.Join(new[] { ctx.Msg(cw) }.Concat(bits).ToArray());
    }
}
