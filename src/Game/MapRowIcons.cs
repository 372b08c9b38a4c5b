/*
 * Answers two map-row questions by walking game memory through the offsets and pointer chains held
 * in a MapIconRule. The static entry points each build a fresh Session, so nothing is cached
 * between calls. A Session builds one Game on first use. The Game wraps a Reads instance, resolves
 * the state root at construction, and caches the NPC root, the roster bytes and faculty entries.
 * Every failed read throws Unreadable, which unwinds out of the private helpers to the Session
 * ask. There the answer becomes null instead of a partial yes or no.
 */
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>
/// Two map-row icons read straight from game memory: whether a unit still has a
/// conversation the player hasn't seen, and whether a faculty member can train the player.
/// Within one session the roots are walked once.
/// </summary>
internal static class MapRowIcons
{
    internal const string NotTalkedWord = "not talked to";

    internal static bool? NotTalkedTo(GuestMemory mem, ulong main, MapIconRule r, ulong npc)
        => new Session(mem, main, r).NotTalkedTo(npc);

    internal static bool? FacultyTraining(GuestMemory mem, ulong main, MapIconRule r,
        int person, Func<int?> weekChapter)
        => new Session(mem, main, r).FacultyTraining(person, weekChapter);

    /// <summary>
    /// Lets a single try in each Session ask turn any failed read, however deep in the walk, into a
    /// null answer.
    /// </summary>
    private sealed class Unreadable : Exception
    {
    }

    /// <summary>Every read throws <see cref="Unreadable"/> when the memory can't be read;
    /// the asks answer "can't say" then.</summary>
    private sealed class Reads
    {
        private readonly GuestMemory _m;
        private readonly ulong _main;

        internal Reads(GuestMemory m, ulong main)
        {
            (_m, _main) = (m, main);
        }

        internal byte U8(ulong a)
        {
            Span<byte> b = stackalloc byte[1];
            return _m.TryRead(a, b) ? b[0] : throw new Unreadable();
        }

        internal ushort U16(ulong a)
        {
            Span<byte> b = stackalloc byte[2];
            return _m.TryRead(a, b) ? BitConverter.ToUInt16(b) : throw new Unreadable();
        }

        internal uint U32(ulong a) => _m.TryReadU32(a, out var v) ? v : throw new Unreadable();

        internal ulong U64(ulong a) => _m.TryReadU64(a, out var v) ? v : throw new Unreadable();

        internal ulong At(PointerChain c) => c.TryResolve(_m, _main, out var v) ? v : throw new Unreadable();

        /// <summary>
        /// Bits count from the low bit of each byte: bit 11 reads the byte at offset 1 and tests
        /// its bit 3.
        /// </summary>
        internal bool Bit(ulong bytes, int bit) => (U8(bytes + (ulong)(bit / 8)) >> bit % 8 & 1) == 1;

        internal byte[] Bytes(ulong a, int n)
        {
            var b = new byte[n];
            return _m.TryRead(a, b) ? b : throw new Unreadable();
        }
    }

    /// <summary>
    /// Game is built inside each ask's try, so a failing read in its constructor also yields null.
    /// </summary>
    internal sealed class Session
    {
        private readonly GuestMemory _mem;
        private readonly ulong _main;
        private readonly MapIconRule _r;
        private Game? _game;

        internal Session(GuestMemory mem, ulong main, MapIconRule r) => (_mem, _main, _r) = (mem, main, r);

        /// <summary>One game view, built on first use, serves both asks.</summary>
        private Game G() => _game ??= new Game(_mem, _main, _r);

        /// <summary>
        /// True when the unit still has a conversation the player hasn't seen: their own
        /// talks, or their leader's for a follower.
        /// </summary>
        internal bool? NotTalkedTo(ulong npc)
        {
            if (npc == 0)
            {
                return null; // no record to read
            }

            try
            {
                var g = G();
                var f = _r.F;
                // Both checks read the talk table of the record Root reaches. A follower is
                // therefore judged on their chain's top record first.
                if (MapRowIcons.Talks(g, npc) && MapRowIcons.UnseenTalk(g, npc))
                {
                    return true;
                }

                // Otherwise the direct leader in the npc's own record is tried; an out-of-range or
                // empty leader slot gives 0 and so false.
                int leader = g.M.U16(npc + f["leader"]);
                if (leader == f.Int("noLeader"))
                {
                    return false;
                }

                var l = g.Slot(leader);
                return l != 0 && MapRowIcons.UnseenTalk(g, l);
            }
            catch (Unreadable)
            {
                return null;
            }
        }

        /// <summary>Whether this person may train the player now and has something to teach.</summary>
        internal bool? FacultyTraining(int person, Func<int?> weekChapter)
        {
            if (person < 2)
            {
                return false; // persons 0 and 1 are the player
            }

            try
            {
                var g = G();
                // Because && short-circuits, CanTeach's reads run only when MayTrain allows
                // training.
                return MapRowIcons.MayTrain(g, person, weekChapter) && MapRowIcons.CanTeach(g, person);
            }
            catch (Unreadable)
            {
                return null;
            }
        }
    }

    /// <summary>One session's reads, with the NPC root, the roster and the faculty entries
    /// memoized.</summary>
    private sealed class Game
    {
        internal readonly Reads M;
        internal readonly MapIconRule R;
        internal readonly Fields F;
        private ulong? _npcs;
        internal readonly ulong State;
        /// <summary>
        /// A miss is stored as 0 as well, so a person without an entry is not searched again in
        /// this Game.
        /// </summary>
        private readonly Dictionary<int, ulong> _entries = new();
        /// <summary>
        /// The roster is copied once and scanned from this copy, while fields at the returned unit
        /// address are still read live.
        /// </summary>
        private byte[]? _roster;

        internal Game(GuestMemory mem, ulong main, MapIconRule r)
        {
            M = new Reads(mem, main);
            R = r;
            F = r.F;
            State = M.At(r.Game);
        }

        internal ulong Npcs => _npcs ??= M.At(R.Npcs);

        /// <summary>The NPC record in a slot, or 0 for a slot outside the table.</summary>
        internal ulong Slot(int i)
            => i < 0 || i >= F.Int("npcSlots")
                ? 0
                : M.U64(Npcs + F["npcRecords"] + (ulong)i * 8);

        internal ulong Root(ulong rec)
        {
            var node = rec;
            // The 16-hop cap ends a leader chain that loops. The result is the last record whose
            // leader is none, out of range or an empty slot.
            for (var hop = 0; hop < 16; hop++)
            {
                int leader = M.U16(node + F["leader"]);
                if (leader == F.Int("noLeader") || leader >= F.Int("npcSlots"))
                {
                    break;
                }

                if (Slot(leader) is var s && s == 0)
                {
                    break;
                }

                node = s;
            }

            return node;
        }

        internal byte[] TalkEntries(ulong rec)
            => M.Bytes(rec + F["talks"], F.Int("talkCount") * 2);

        internal bool Flag(int flag)
            => flag >= 0 && flag <= F.Int("eventFlagMax") && M.Bit(State + F["eventFlags"], flag);

        internal ulong Unit(int person)
        {
            var count = F.Int("rosterCount");
            var stride = F.Int("rosterStride");
            _roster ??= M.Bytes(State + F["roster"], count * stride);
            for (var i = 0; i < count; i++)
            {
                var p = BitConverter.ToUInt16(_roster, i * stride + F.Int("rosterPerson"));
                // Because && binds tighter than ||, ids above personMax are skipped. Ids 0 and 1
                // match each other, so person 1 finds the first entry holding either.
                if (p > F.Int("personMax") || p != person && !(person < 2 && p < 2))
                {
                    continue;
                }

                return State + F["roster"] + (ulong)i * (uint)stride;
            }

            return 0;
        }

        /// <summary>The faculty entry whose record names this person; an empty slot stands
        /// for the first entry.</summary>
        internal ulong Entry(int person)
        {
            if (_entries.TryGetValue(person, out var memo))
            {
                return memo;
            }

            var roots = M.At(R.Faculty);
            // The count sits behind one more pointer, at offset 4 of the block that facultyCount
            // points to.
            var count = (int)M.U32(M.U64(roots + F["facultyCount"]) + 4);
            var entries = roots + F["facultyEntries"];
            var hit = 0UL;
            // Clamp forces at least one pass, so with a count of 0 the first entry is still
            // checked. A count above facultyLimit is cut to it.
            for (var i = 0; i < Math.Clamp(count, 1, F.Int("facultyLimit")); i++)
            {
                var e = entries + (ulong)i * F["facultyStride"];
                // An index past count, or a null record pointer, falls back to the first entry, so
                // such slots can only match that entry's person.
                var rec = i < count && M.U64(e + F["facultyRecord"]) != 0 ? e : entries;
                if (M.U16(M.U64(rec + F["facultyRecord"]) + F["recordPerson"]) == person)
                {
                    hit = rec;
                    break;
                }
            }

            _entries[person] = hit;
            return hit;
        }

        internal int Chapter(Func<int?> weekChapter)
        {
            var w = M.U8(State + F["chapterAt"]);
            // When the stored byte equals chapterTable, the chapter comes from the callback, and a
            // null from it counts as an unreadable read.
            return w == F.Int("chapterTable")
                ? weekChapter() ?? throw new Unreadable()
                : w;
        }
    }

    private static bool Talks(Game g, ulong npc)
    {
        // Any entry other than 0xFFFF counts as a talk, so a table holding only 0xFFFF has none.
        var talks = g.TalkEntries(g.Root(npc));
        for (var i = 0; i < talks.Length; i += 2)
        {
            if (BitConverter.ToUInt16(talks, i) != 0xFFFF)
            {
                return true;
            }
        }

        return false;
    }

    private static bool UnseenTalk(Game g, ulong npc)
    {
        var f = g.F;
        var talks = g.TalkEntries(g.Root(npc));
        // Turns a record offset into an index into the copied table, so each offset must fall
        // within it: an offset of talks+6 reads bytes 6 and 7.
        int Talk(ulong offset) => BitConverter.ToUInt16(talks, (int)(offset - f["talks"]));
        bool? extra = null;
        for (var j = 0; j < f.Int("firstTalks"); j++)
        {
            if (Unseen(g, Talk(f["talks"] + (ulong)j * 2)))
            {
                return true; // the ordinary talk, until the player has heard it
            }

            var group = f["groups"] + (ulong)j * f["groupStride"];
            if (Unseen(g, Talk(group))
                || Unseen(g, Talk(group + f["groupLast"])))
            {
                return true;
            }

            // An extra talk counts only when some group's table entry applies. That check covers
            // every group and runs at most once per call through the nullable cache.
            if (Unseen(g, Talk(group + f["groupExtra"])))
            {
                extra ??= Enumerable.Range(0, f.Int("firstTalks")).Any(k => Extra(g, npc, k));
                if (extra.Value)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The game's own test: special talks go by their event flags, the rest by the
    /// seen bitmap.</summary>
    private static bool Unseen(Game g, int id)
    {
        if (id > g.F.Int("talkMax"))
        {
            return false;
        }

        foreach (var (from, to) in g.R.SpecialTalks)
        {
            if (id >= from && id <= to)
            {
                // The special table holds one four-byte flag number per id, starting at
                // specialFrom, so specialFrom+2 reads offset 8. The talk is unseen while that flag
                // is clear.
                return !g.Flag((int)g.M.U32(g.M.At(g.R.SpecialFlags) + (ulong)(id - g.F.Int("specialFrom")) * 4));
            }
        }

        return !g.M.Bit(g.M.At(g.R.Seen), id);
    }

    /// <summary>
    /// Whether the talk-table entry at the group's index applies: both of its kind codes are
    /// checked against the unit's recruitment and the global flag.
    /// </summary>
    private static bool Extra(Game g, ulong npc, int j)
    {
        var f = g.F;
        int index = g.M.U16(g.Root(npc) + f["groups"] + (ulong)j * f["groupStride"] + f["groupIndex"]);
        var talkManager = g.M.At(g.R.Talks);
        // The count at talkCounts itself is checked before the category is known. An index at or
        // past it rejects the talk in every category.
        if (g.M.U32(talkManager + f["talkCounts"]) <= index)
        {
            return false;
        }

        // The category comes from the npc's own entry, not the root's, and is capped at
        // maxCategory.
        var category = Math.Min(Category(g, g.M.U32(npc + f["entry"])), f.Int("maxCategory"));
        if (g.M.U32(talkManager + f["talkCounts"] + (ulong)category * 4) <= index)
        {
            return false;
        }

        var array = g.M.U64(talkManager + f["talkArrays"] + (ulong)category * f["talkArrayStride"]);
        if (array == 0)
        {
            return false;
        }

        var e = array + (ulong)index * f["talkEntryStride"];
        int kindA = g.M.U16(e + f["kindA"]), kindB = g.M.U16(e + f["kindB"]);
        bool recruited = g.Unit((int)g.M.U32(npc + f["person"])) is var u && u != 0
            && (g.M.U8(u + f["unitFlags"]) & f.Int("recruitedBit")) != 0;
        var surpass = g.M.U8(g.M.At(g.R.Global)) != 0;
        // A zero code sets no condition. On A, kindOn needs the unit recruited and kindOff needs
        // them unrecruited; on B the codes work the other way round against the global byte. ==
        // binds tighter than &, so & acts as && here.
        var a = kindA == 0 || kindA == f.Int("kindOn") & recruited || kindA == f.Int("kindOff") && !recruited;
        var b = kindB == 0 || kindB == f.Int("kindOff") & surpass || kindB == f.Int("kindOn") && !surpass;
        return a && b;
    }

    /// <summary>A category whose end is unset runs to the NPC count.</summary>
    private static int Category(Game g, uint entry)
    {
        // This returns the first i whose end exceeds entry, where an end of 0 means the NPC count.
        // With ends [10, 0] and 30 NPCs, entry 5 gives 0, entry 15 gives 1 and entry 40 gives 2.
        var npcs = g.M.U32(g.Npcs + g.F["npcCount"]);
        for (var i = 0; i < g.R.CategoryEnds.Count; i++)
        {
            var end = g.M.U32(g.Npcs + g.R.CategoryEnds[i]);
            if (entry < (end != 0 ? end : npcs))
            {
                return i;
            }
        }

        return g.R.CategoryEnds.Count;
    }

    private static bool MayTrain(Game g, int person, Func<int?> weekChapter)
    {
        var f = g.F;

        bool Fit(ulong u) => u != 0 && g.M.U16(u + f["rosterPerson"]) <= f.Int("personMax");

        var unit = g.Unit(person);

        // AlwaysFaculty members stay whatever their roster entry says; others need a fitting entry
        // with offBit clear.
        var staying = g.R.AlwaysFaculty.Contains(person) || Fit(unit) && (g.M.U8(unit + f["unitFlags"]) & f.Int("offBit")) == 0;
        var entry = g.Entry(person);
        // Without a faculty entry nobody stays. While the open byte is 0, only a record with
        // recordFixed equal to 1 keeps them.
        if (entry == 0)
        {
            staying = false;
        }
        else if (g.M.U8(g.State + f["open"]) == 0 && g.M.U8(g.M.U64(entry + f["facultyRecord"]) + f["recordFixed"]) != 1)
        {
            staying = false;
        }

        // the merchant needs both of their flags set
        if (person == f.Int("merchant"))
        {
            var merch = f.Int("merchantBits");
            if (!Fit(unit) || (g.M.U8(unit + f["unitFlags"]) & merch) != merch)
            {
                staying = false;
            }

            // A readable shop pointer with shopBit clear refuses at once, whatever staying is; a
            // null shop pointer skips this test.
            if (g.M.U64(g.M.At(g.R.Shop)) is var shop && shop != 0
                && (g.M.U8(shop + f["shopAt"]) & f.Int("shopBit")) == 0)
            {
                return false;
            }
        }
        else if (person == f.Int("seteth"))
        {
            // Chapter may call weekChapter here and again below, so the callback can run twice in
            // one ask.
            if (g.Chapter(weekChapter) == f.Int("setethChapter"))
            {
                return false;
            }
        }
        else if (person == f.Int("dimitri")
            && g.Unit(f.Int("dimitri")) is var d && d != 0 && (g.M.U8(d + f["dimitriFlags"]) & f.Int("dimitriBit")) != 0)
        {
            return false;
        }

        if (!staying)
        {
            return false;
        }

        var quest = g.M.U8(g.State + f["quests"] + f["trainingQuest"]);
        // Because && binds tighter than ||, training needs the training flag, or a done quest for
        // anyone, or an accepted quest for manuela alone. In each case the chapter must differ
        // from noTraining.
        return (g.Flag(f.Int("trainingFlag")) || person == f.Int("manuela") && quest == f.Int("questAccepted") || quest == f.Int("questDone"))
            && g.Chapter(weekChapter) != f.Int("noTraining");
    }

    private static bool CanTeach(Game g, int person)
    {
        var f = g.F;
        var entry = g.Entry(person);
        if (entry == 0)
        {
            return false;
        }

        // The faculty id indexes the facultyDone bitmap. An id above facultyDoneMax skips this
        // test and never counts as taken.
        var done = (int)g.M.U32(entry + f["facultyId"]);
        if (done <= f.Int("facultyDoneMax") && g.M.Bit(g.State + f["facultyDone"], done))
        {
            return false; // already taken
        }

        var rec = g.M.U64(entry + f["facultyRecord"]);
        // A fixed record can teach whenever it is not taken, with no skill comparison.
        if (g.M.U8(rec + f["recordFixed"]) == 1)
        {
            return true;
        }

        var mask = g.M.U16(rec + f["recordMask"]);
        var player = g.Unit((int)g.M.U32(g.M.At(g.R.Player))); // persons 0 and 1 both stand for the player
        var them = g.Unit(g.M.U16(rec + f["recordPerson"]));
        if (player == 0 || them == 0)
        {
            return false;
        }

        // Each set bit i of recordMask selects skill byte i. With mask 0b101, skills 0 and 2 are
        // compared, and one skill where the player is lower is enough.
        for (var i = 0; i < f.Int("skillCount"); i++)
        {
            if ((mask >> i & 1) == 1 && g.M.U8(player + f["skills"] + (ulong)i) < g.M.U8(them + f["skills"] + (ulong)i))
            {
                return true;
            }
        }

        return false;
    }
}
