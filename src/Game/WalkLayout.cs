/*
 * Turns the layout's "walk" JSON object into one immutable WalkLayout: the pointer chains, field
 * offsets, counts and optional sub-layouts the map walk reads. Parse is the only entry point. It
 * builds everything in a single object initializer, using small readers (Chain, Hex, Int, Ref,
 * Ranges, Animals) that throw FormatException naming the bad key, and ParseFine, ParseSections and
 * ParseRules for nested blocks. Required members fail the whole parse when absent. Optional blocks
 * become null, or an empty dictionary or set, when their key is missing or not an object.
 * Map-keyed objects (mapPlaces, passTerrain, fine, sections.maps, fishing colour words) skip names
 * starting with an underscore, so such entries can carry notes.
 */
using System.Globalization;
using System.Text.Json;
using FE3HAccess.Memory;

namespace FE3HAccess.Game;

/// <summary>The map-walk pointer chains and field offsets, wholly from the
/// layout (<c>walk</c>).</summary>
internal sealed class WalkLayout
{
    /// <summary>
    /// Every required member must be set by whoever builds a WalkLayout, and Parse fills each one
    /// through Chain, Hex or Int. A missing or malformed key therefore stops the parse instead of
    /// leaving a zero or a null chain behind.
    /// </summary>
    internal required PointerChain Player { get; init; }
    /// <summary>
    /// Null only when the layout has no "facing" key at all. If the key is present it must be a
    /// full chain object with base and offsets, or Chain throws.
    /// </summary>
    internal PointerChain? Facing { get; init; }
    internal required PointerChain Camera { get; init; }
    internal required PointerChain Info { get; init; }
    /// <summary>
    /// Read by Hex, which takes either a plain JSON number or a string handed to
    /// GameLayout.ParseHex. The same holds for every ulong field set from the layout.
    /// </summary>
    internal required ulong MapNumber { get; init; }
    internal required ulong Width { get; init; }
    internal required ulong Height { get; init; }
    internal required PointerChain Cells { get; init; }
    internal required ulong CellStride { get; init; }
    internal required ulong CellTerrain { get; init; }
    /// <summary>
    /// Read by Int, so the layout must give a positive 32-bit value; zero or a negative number is
    /// rejected.
    /// </summary>
    internal required int CellSize { get; init; }
    /// <summary>The walkable maps.</summary>
    internal required IReadOnlyList<int> Maps { get; init; }
    internal required PointerChain Warps { get; init; }
    /// <summary>
    /// Positive by Int. PlaceRecords falls back to this same "warpCount" value when "placeRecords"
    /// is absent.
    /// </summary>
    internal required int WarpCount { get; init; }
    internal required ulong WarpStride { get; init; }
    internal required ulong WarpX { get; init; }
    internal required ulong WarpZ { get; init; }
    internal required ulong WarpListed { get; init; }
    internal required ulong WarpName { get; init; }
    /// <summary>The game's own door and entrance names — town names, entrance
    /// descriptions and the door's present word in one — by place record
    /// (table, entry).</summary>
    internal required MsgRef PlaceNames { get; init; }
    /// <summary>
    /// Positive by Int, like every int field read from the layout; zero is never accepted here.
    /// </summary>
    internal required int Snap { get; init; }
    /// <summary>
    /// Null when "people" is absent or is not a JSON object. A present object must supply table,
    /// slots, stride, record, position and person, and its optional parts come in gated groups.
    /// </summary>
    internal WalkPeople? People { get; init; }
    /// <summary>The chatter records by file — person, line range, per-language
    /// positions and files.</summary>
    internal WalkChatterLayout? Chatter { get; init; }
    /// <summary>The player's records on this map: <c>placeRecords</c> when the
    /// layout gives it, the warp count otherwise.</summary>
    internal int PlaceRecords { get; init; }
    /// <summary>Areas by the game's region ids, where the one-cell playfield
    /// reads coarse.</summary>
    internal WalkSectionsLayout? Sections { get; init; }
    /// <summary>
    /// Null unless "spots" is an object. When present, its optional fields default as shown in
    /// Parse, for example NoItem to 0xffff and AbyssRoute to 32.
    /// </summary>
    internal WalkSpotsLayout? Spots { get; init; }
    /// <summary>Free roam's on-map table (staff, home interior): the game's own
    /// place index and show flag, the two fields the fine pass otherwise infers.</summary>
    internal ulong? FreeRoam { get; init; }
    /// <summary>That show flag's layer, when the layout gives one.</summary>
    internal int? FreeRoamLayer { get; init; }
    /// <summary>Player status, for the level-progress line: totals plus the two
    /// battle quest tables the walk otherwise keeps private, and the game's own
    /// name for each goal's condition.</summary>
    internal WalkStatusLayout? Status { get; init; }
    /// <summary>The fishing offsets: the bite, the reel and the fish's colour.</summary>
    internal FishingLayout? Fishing { get; init; }
    /// <summary>
    /// Null unless "labels" is an object; all five of its fields are then required.
    /// </summary>
    internal WalkLabelsLayout? Labels { get; init; }
    /// <summary>The game-window title figures by key, written as hex in the layout.</summary>
    internal IReadOnlyDictionary<string, ulong> GameTitles { get; init; } = new Dictionary<string, ulong>();
    /// <summary>The place placement's tables: one record table per place, hidden rows
    /// included, in the game's selection order — the fine pass's placement read.</summary>
    internal WalkPlaceRuleLayout? PlaceRule { get; init; }
    /// <summary>
    /// Null unless "stick" is an object; a present stick needs a non-empty "lifos" list and every
    /// other field except leftX.
    /// </summary>
    internal WalkStickLayout? Stick { get; init; }
    /// <summary>The walked maps carrying free roam's on-map place table.</summary>
    internal IReadOnlyDictionary<int, int[]> MapPlaces { get; init; } = new Dictionary<int, int[]>();
    /// <summary>On a free-roam map, every terrain id the normal walk counts as
    /// walking — the clear spot reads as ordinary ground.</summary>
    internal IReadOnlyDictionary<int, int[]> PassTerrain { get; init; } = new Dictionary<int, int[]>();
    /// <summary>Walkable maps whose cells are read finely, by map.</summary>
    internal IReadOnlyDictionary<int, FineMap> Fine { get; init; } = new Dictionary<int, FineMap>();

    /// <summary>
    /// Builds the whole layout from the "walk" element in one pass. Several optional fields are
    /// gated on a sibling key: when people has "talk", it also requires talkCount, leader, noLeader
    /// and leaderSlots, and those default to 0 when "talk" is absent. In the same way "questFlags"
    /// pulls in questBits, "manager" pulls in managerRecords, managerSlots, active and floor, and
    /// "present" pulls in presentBit. Because Int never returns zero, a 0 in these fields can only
    /// mean the gating key was absent.
    /// </summary>
    internal static WalkLayout Parse(JsonElement w)
    {
        // Object initializer members are evaluated in written order, so the first bad key in that
        // order is the one the FormatException names. gameTitles values must be strings; every
        // "0x" in them is stripped, case-insensitively, before Convert.ToUInt64 reads them in base
        // 16.
        return new WalkLayout
        {
            Player = Chain(w, "player"),
            Facing = w.TryGetProperty("facing", out _) ? Chain(w, "facing") : null,
            Camera = Chain(w, "camera"),
            Info = Chain(w, "info"),
            MapNumber = Hex(w, "mapNumber"),
            Width = Hex(w, "width"),
            Height = Hex(w, "height"),
            Cells = Chain(w, "cells"),
            CellStride = Hex(w, "cellStride"),
            CellTerrain = Hex(w, "cellTerrain"),
            CellSize = Int(w, "cellSize"),
            Maps = w.TryGetProperty("maps", out var ms) && ms.ValueKind == JsonValueKind.Array && ms.GetArrayLength() > 0
                ? ms.EnumerateArray().Select(x => x.GetInt32()).ToArray()
                : throw new FormatException("layout: walk needs a non-empty 'maps'"),
            Warps = Chain(w, "warps"),
            WarpCount = Int(w, "warpCount"),
            WarpStride = Hex(w, "warpStride"),
            WarpX = Hex(w, "warpX"),
            WarpZ = Hex(w, "warpZ"),
            WarpListed = Hex(w, "warpListed"),
            WarpName = Hex(w, "warpName"),
            PlaceNames = w.TryGetProperty("placeNames", out var pn) && pn.ValueKind == JsonValueKind.Array && pn.GetArrayLength() == 2
                ? new MsgRef(pn[0].GetInt32(), pn[1].GetInt32())
                : throw new FormatException("layout: walk needs 'placeNames' [table, entry]"),
            Snap = Int(w, "snap"),
            People = w.TryGetProperty("people", out var p) && p.ValueKind == JsonValueKind.Object ? new WalkPeople(
                Chain(p, "table"), Int(p, "slots"), Hex(p, "stride"), Hex(p, "record"), Hex(p, "position"), Hex(p, "person"))
            {
                Entry = p.TryGetProperty("entry", out _) ? Hex(p, "entry") : null,
                Yaw = p.TryGetProperty("yaw", out _) ? Hex(p, "yaw") : null,
                NamedNames = Ranges(p, "namedNames"),
                Talk = p.TryGetProperty("talk", out _) ? Hex(p, "talk") : null,
                TalkCount = p.TryGetProperty("talk", out _) ? Int(p, "talkCount") : 0,
                Leader = p.TryGetProperty("talk", out _) ? Hex(p, "leader") : 0,
                NoLeader = p.TryGetProperty("talk", out _) ? Int(p, "noLeader") : 0,
                LeaderSlots = p.TryGetProperty("talk", out _) ? Int(p, "leaderSlots") : 0,
                TalkPersons = Ranges(p, "talkPersons"),
                Line = p.TryGetProperty("line", out _) ? Hex(p, "line") : null,
                QuestFlags = p.TryGetProperty("questFlags", out _) ? Hex(p, "questFlags") : null,
                QuestBits = p.TryGetProperty("questFlags", out _) ? Int(p, "questBits") : 0,
                Manager = p.TryGetProperty("manager", out _) ? Chain(p, "manager") : null,
                ManagerRecords = p.TryGetProperty("manager", out _) ? Hex(p, "managerRecords") : 0,
                ManagerSlots = p.TryGetProperty("manager", out _) ? Int(p, "managerSlots") : 0,
                Active = p.TryGetProperty("manager", out _) ? Hex(p, "active") : null,
                Floor = p.TryGetProperty("manager", out _) ? Hex(p, "floor") : null,
                Present = p.TryGetProperty("present", out _) ? Hex(p, "present") : null,
                PresentBit = p.TryGetProperty("present", out _) ? Int(p, "presentBit") : 0,
                Animals = Animals(p),
            } : null,
            Chatter = w.TryGetProperty("chatter", out var ch) && ch.ValueKind == JsonValueKind.Object ? new WalkChatterLayout(
                Chain(ch, "characters"), Hex(ch, "count"), Hex(ch, "groupEnds"), Int(ch, "groups"),
                Chain(ch, "messages"), Hex(ch, "lineCounts"), Hex(ch, "lines"), Hex(ch, "fileStride"), Int(ch, "files")) : null,
            PlaceRecords = w.TryGetProperty("placeRecords", out _) ? Int(w, "placeRecords") : Int(w, "warpCount"),
            // Free roam's own table of the places on each map (index beside the show flag),
            // reported while each map's block is resident.
            MapPlaces = w.TryGetProperty("mapPlaces", out var mp) && mp.ValueKind == JsonValueKind.Object
                ? mp.EnumerateObject().Where(p => !p.Name.StartsWith('_')).ToDictionary(
                    p => int.TryParse(p.Name, out var m) ? m : throw new FormatException($"layout: walk.mapPlaces '{p.Name}' isn't a map number"),
                    p => p.Value.ValueKind == JsonValueKind.Array && p.Value.GetArrayLength() > 0
                        ? p.Value.EnumerateArray().Select(x => x.GetInt32()).ToArray()
                        : throw new FormatException($"layout: walk.mapPlaces.{p.Name} needs [records]"))
                : new Dictionary<int, int[]>(),
            // A free-roam map's walking terrain.
            PassTerrain = w.TryGetProperty("passTerrain", out var pt) && pt.ValueKind == JsonValueKind.Object
                ? pt.EnumerateObject().Where(p => !p.Name.StartsWith('_')).ToDictionary(
                    p => int.TryParse(p.Name, out var m) ? m : throw new FormatException($"layout: walk.passTerrain '{p.Name}' isn't a map number"),
                    p => p.Value.ValueKind == JsonValueKind.Array
                        ? p.Value.EnumerateArray().Select(x => x.GetInt32()).ToArray()
                        : throw new FormatException($"layout: walk.passTerrain.{p.Name} needs [terrain]"))
                : new Dictionary<int, int[]>(),
            FreeRoam = w.TryGetProperty("freeRoam", out _) ? Hex(w, "freeRoam") : null,
            FreeRoamLayer = w.TryGetProperty("freeRoamLayer", out _) ? Int(w, "freeRoamLayer") : null,
            Fishing = w.TryGetProperty("fishing", out var fi) && fi.ValueKind == JsonValueKind.Object
                ? new FishingLayout(Hex(fi, "bite"),
                    fi.TryGetProperty("reel", out var rl) && rl.ValueKind == JsonValueKind.Object
                    ? new ReelLayout(Chain(rl, "ring"), Chain(rl, "slope"), Chain(rl, "windows"),
                        Chain(rl, "gauge"), Chain(rl, "rating"), Ref(rl, "words"), Chain(rl, "ringWidget"), Hex(rl, "ringClass")) : null)
                {
                    // Colour is null when "colour" is absent, but a present colour block must have
                    // a "words" object. Its keys go through int.Parse with the invariant culture,
                    // so a non-numeric key throws int.Parse's own FormatException rather than a
                    // layout message. Values are taken with GetString, so a non-string value
                    // throws from JsonElement.
                    Colour = fi.TryGetProperty("colour", out var co) && co.ValueKind == JsonValueKind.Object
                        ? new FishColourLayout(Chain(co, "fish"), Hex(co, "groupAt"),
                            co.TryGetProperty("words", out var cw) && cw.ValueKind == JsonValueKind.Object
                                ? cw.EnumerateObject().Where(p => !p.Name.StartsWith('_')).ToDictionary(
                                    p => int.Parse(p.Name, CultureInfo.InvariantCulture), p => p.Value.GetString()!)
                                : throw new FormatException("layout: walk.fishing.colour needs 'words' {group: word}"))
                        : null
                }
                : null,
            Status = w.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Object ? new WalkStatusLayout(
                Hex(st, "points"), Hex(st, "pointsAt"), Int(st, "quests"), Int(st, "inProgress"), Int(st, "toReport"),
                Int(st, "goalColumn"), Int(st, "reportColumn"),
                st.TryGetProperty("goals", out var g) && g.ValueKind == JsonValueKind.Array && g.GetArrayLength() == 2
                    ? new MsgRef(g[0].GetInt32(), g[1].GetInt32())
                    : throw new FormatException("layout: walk.status needs 'goals' [table, entry]"))
            {
                // Each status extra is independent and null when missing. Offer becomes an
                // (available, column, featured) tuple only when "offer" is an object; the first
                // two fields must be positive ints.
                Exp = st.TryGetProperty("exp", out _) ? Ref(st, "exp") : null,
                ToNext = st.TryGetProperty("toNext", out _) ? Ref(st, "toNext") : null,
                Offer = st.TryGetProperty("offer", out var of) && of.ValueKind == JsonValueKind.Object
                    ? (Int(of, "available"), Int(of, "column"), Hex(of, "featured"))
                    : null,
                QuestNames = st.TryGetProperty("questNames", out _) ? Ref(st, "questNames") : null,
            } : null,
            Stick = w.TryGetProperty("stick", out var sk) && sk.ValueKind == JsonValueKind.Object ? new WalkStickLayout(Chain(sk, "npad"),
                sk.TryGetProperty("lifos", out var lifos) && lifos.ValueKind == JsonValueKind.Array && lifos.GetArrayLength() > 0
                    ? lifos.EnumerateArray().Select(GameLayout.ParseHex).ToArray()
                    : throw new FormatException("layout: walk.stick needs 'lifos'"), Hex(sk, "count"), Hex(sk, "latest"), Hex(sk, "entries"),
                Hex(sk, "entryStride"), Hex(sk, "rightX"))
            {
                LeftX = sk.TryGetProperty("leftX", out _) ? Hex(sk, "leftX") : null,
            } : null,
            // The place rule's tables: the manager's hidden slots and the per-map
            // record tables behind each map's count and candidates, with the rule's
            // own record fields and the skip and hidden markers.
            PlaceRule = w.TryGetProperty("placeRule", out var pr) && pr.ValueKind == JsonValueKind.Object ? new WalkPlaceRuleLayout(Chain(pr, "manager"),
                Hex(pr, "records"), Int(pr, "slots"), Hex(pr, "count"), Hex(pr, "candidates"), Hex(pr, "id"), Hex(pr, "x"), Hex(pr, "z"),
                Hex(pr, "rect"), Hex(pr, "available"), Int(pr, "skip"), Chain(pr, "areas"), Int(pr, "areaSize"), Int(pr, "areaCell"),
                Int(pr, "penalty"),
                pr.TryGetProperty("hidden", out var ph) && ph.ValueKind == JsonValueKind.Array
                    ? ph.EnumerateArray().Select(GameLayout.ParseHex).ToArray()
                    : throw new FormatException("layout: walk.placeRule needs 'hidden'"), Int(pr, "hiddenBit"))
                : null,
            Labels = w.TryGetProperty("labels", out var lb) && lb.ValueKind == JsonValueKind.Object ? new WalkLabelsLayout(Hex(lb, "class"), Hex(lb, "spots"), Int(lb, "count"), Hex(lb, "stride"), Hex(lb, "alpha")) : null,
            Sections = w.TryGetProperty("sections", out var sc) && sc.ValueKind == JsonValueKind.Object
                ? ParseSections(sc) : null,
            Spots = w.TryGetProperty("spots", out var sp) && sp.ValueKind == JsonValueKind.Object ? new WalkSpotsLayout(Chain(sp, "table"), Int(sp, "count"), Hex(sp, "stride"), Hex(sp, "x"), Hex(sp, "z"), Hex(sp, "chapters"), Hex(sp, "label"), Hex(sp, "warp"), Hex(sp, "routes"),
                Ref(sp, "labelNames"), Chain(sp, "chapter"))
            {
                Y = sp.TryGetProperty("y", out _) ? Hex(sp, "y") : null,
                Type = sp.TryGetProperty("type", out _) ? Hex(sp, "type") : null,
                ItemType = sp.TryGetProperty("itemType", out var it) ? it.GetString() : null,
                AmiiboType = sp.TryGetProperty("amiiboType", out var amt) ? amt.GetString() : null,
                Item = sp.TryGetProperty("item", out _) ? Hex(sp, "item") : null,
                NoItem = sp.TryGetProperty("noItem", out _) ? Int(sp, "noItem") : 0xffff,
                Out = sp.TryGetProperty("out", out _) ? Chain(sp, "out") : null,
                Book = sp.TryGetProperty("book", out _) ? Hex(sp, "book") : null,
                BookNames = sp.TryGetProperty("bookNames", out _) ? Ref(sp, "bookNames") : null,
                Graves = sp.TryGetProperty("graves", out var gs) && gs.ValueKind == JsonValueKind.Array
                    ? gs.EnumerateArray().Select(x => x.GetInt32()).ToHashSet() : [],
                GraveName = sp.TryGetProperty("graveName", out _) ? Ref(sp, "graveName") : null,
                AbyssMaps = sp.TryGetProperty("abyssMaps", out var ab) && ab.ValueKind == JsonValueKind.Array
                    ? ab.EnumerateArray().Select(x => x.GetInt32()).ToHashSet() : [],
                AbyssRoute = sp.TryGetProperty("abyssRoute", out _) ? Int(sp, "abyssRoute") : 32,
                AbyssAlways = sp.TryGetProperty("abyssAlways", out _) ? Hex(sp, "abyssAlways") : null,
                Random = sp.TryGetProperty("random", out var rd) && rd.ValueKind == JsonValueKind.Object ? new WalkRandomLayout(Chain(rd, "table"), Int(rd, "count"), Hex(rd, "stride"), Hex(rd, "x"), Hex(rd, "y"), Hex(rd, "z"), Chain(rd, "objects"), Int(rd, "slots"), Hex(rd, "class"), Hex(rd, "model"), Hex(rd, "position"), Int(rd, "itemModel")) : null,
            } : null,
            Fine = w.TryGetProperty("fine", out var fn) && fn.ValueKind == JsonValueKind.Object
                ? fn.EnumerateObject().Where(p => !p.Name.StartsWith('_')).ToDictionary(
                    p => int.TryParse(p.Name, out var m) ? m : throw new FormatException($"layout: walk.fine '{p.Name}' isn't a map number"),
                    p => ParseFine(p.Value, $"walk.fine.{p.Name}"))
                : new Dictionary<int, FineMap>(),
            GameTitles = w.TryGetProperty("gameTitles", out var gt) && gt.ValueKind == JsonValueKind.Object
                ? gt.EnumerateObject().ToDictionary(p => p.Name,
                    p => p.Value.ValueKind == JsonValueKind.String ? Convert.ToUInt64(p.Value.GetString()!.Replace("0x", "", StringComparison.OrdinalIgnoreCase), 16)
                    : throw new FormatException($"layout: walk.gameTitles.{p.Name} must be a hex string"))
                : new Dictionary<string, ulong>(),
        };
    }

    /// <summary>One class of cell: the game's own templates (the loaded model per
    /// piece archive) behind presence lists, per-template clearance, optional ground.</summary>
    private static FineMap ParseFine(JsonElement f, string at)
    {
        // The notSolid and ground-setter lists read the same way — a JSON array of
        // template ids; one reader so their own shape rule reads once, not twice.
        IReadOnlySet<int> Set(string name) => !f.TryGetProperty(name, out var v) ? new HashSet<int>()
            : v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetInt32()).ToHashSet()
            : throw new FormatException($"layout: {at}.{name} must be a list of templates");
        // placements/shapes are the two archive entries: pieces stamped by presence
        // flags, templates carrying the loaded model per piece — the game's own class.
        if (f.ValueKind != JsonValueKind.Object
            || !f.TryGetProperty("placements", out var pe) || !pe.TryGetInt32(out var pl)
            || !f.TryGetProperty("shapes", out var sh) || !sh.TryGetInt32(out var ss))
            throw new FormatException($"layout: {at} needs 'placements' and 'shapes' (archive entries)");
        // Kept as a raw string here; the constructor call below turns an empty or whitespace-only
        // value into null, so "romfs": " " is the same as leaving it out.
        var romfs = f.TryGetProperty("romfs", out var rf) ? rf.GetString() : null;
        // A third archive entry behind a flag, and the id its part stamps as ground.
        (int Entry, int Part)? ground = null;
        // An absent "ground" leaves the null above. A present one must be an object with integer
        // "entry" and "part", otherwise the parse fails rather than quietly dropping ground.
        if (f.TryGetProperty("ground", out var gd))
            ground = gd.ValueKind == JsonValueKind.Object && gd.TryGetProperty("entry", out var gk) && gk.TryGetInt32(out var ge)
                     && gd.TryGetProperty("part", out var gp) && gp.TryGetInt32(out var gpr)
                ? (ge, gpr) : throw new FormatException($"layout: {at}.ground needs 'entry' and 'part'");
        // Passes placements, shapes, the optional romfs and the notSolid and floorRefs sets, each
        // of which is empty when absent. Dilate is false only for a literal JSON false; "dilate":
        // 0 or "dilate": "false" still leaves it on.
        return new(pl, ss, string.IsNullOrWhiteSpace(romfs) ? null : romfs, Set("notSolid"), Set("floorRefs"))
        {
            Ground = ground,
            // On unless the layout sets 'dilate' to false.
            Dilate = !f.TryGetProperty("dilate", out var di) || di.ValueKind != JsonValueKind.False,
        };
    }

    /// <summary>The game's own area readings: the region table keyed by cell, the
    /// area table the rule's value names, and rules by region list.</summary>
    private static WalkSectionsLayout ParseSections(JsonElement se)
    {
        // The top-level rules are mandatory even when every map supplies its own rules below.
        if (!se.TryGetProperty("rules", out var rr) || rr.ValueKind != JsonValueKind.Array)
            throw new FormatException("layout: walk.sections needs 'rules'");
        // The path string becomes the prefix of each rule's error, for example
        // "walk.sections.rules[1] needs 'regions'".
        var rules = ParseRules(rr, "walk.sections.rules");
        // Per-map sections stay empty when "maps" is absent or is not an object; only rules are
        // required at this level.
        var maps = new Dictionary<int, MapSections>();
        // Underscore-prefixed names are skipped before the map-number check, so a key such as
        // "_note" is never mistaken for a bad map number.
        if (se.TryGetProperty("maps", out var mm) && mm.ValueKind == JsonValueKind.Object)
            foreach (var p in mm.EnumerateObject().Where(p => !p.Name.StartsWith('_')))
            {
                // One path string shared by this entry's three errors and passed on to ParseRules,
                // so nested failures read like "walk.sections.maps.12.rules[0] …".
                var where = $"walk.sections.maps.{p.Name}";
                // Any other non-numeric name throws instead of being ignored. A repeated map
                // number would simply overwrite the earlier entry, since the assignment below uses
                // the indexer.
                if (!int.TryParse(p.Name, out var map)) throw new FormatException($"layout: {where} isn't a map number");
                if (!p.Value.TryGetProperty("rules", out var pr) || pr.ValueKind != JsonValueKind.Array)
                    throw new FormatException($"layout: {where} needs 'rules'");
                // Only a literal JSON true turns areas on; a missing key, false, or any other
                // value leaves it off.
                bool areas = p.Value.TryGetProperty("areas", out var ar) && ar.ValueKind == JsonValueKind.True;
                maps[map] = new MapSections(areas, ParseRules(pr, $"{where}.rules"));
            }
        // Region, areas chain, positive areaCount, areaStride and the areaNames pair are all
        // required. Maps is set through the initializer and is empty when the layout gives none.
        return new WalkSectionsLayout(
            Hex(se, "region"), Chain(se, "areas"), Int(se, "areaCount"), Hex(se, "areaStride"), Ref(se, "areaNames"), rules)
        { Maps = maps };
    }

    /// <summary>Each rule: the game's region ids, the overlap's name, an optional
    /// cell and an optional minimum column.</summary>
    private static List<SectionRule> ParseRules(JsonElement rs, string where)
    {
        // Rules keep the array's order. An empty array is accepted and yields an empty list.
        var rules = new List<SectionRule>();
        // The counter is raised once per element, before any check, so each error names the
        // element's own index, starting at 0.
        int i = 0;
        foreach (var x in rs.EnumerateArray())
        {
            // For example, the third element of "walk.sections.rules" is reported as
            // "walk.sections.rules[2]".
            var w = $"{where}[{i++}]";
            // A rule needs at least one region id; an empty regions array is rejected just like a
            // missing one.
            if (!x.TryGetProperty("regions", out var rg) || rg.ValueKind != JsonValueKind.Array || rg.GetArrayLength() == 0)
                throw new FormatException($"layout: {w} needs 'regions'");
            // The name must be exactly a two-element [table, entry] array, the same shape Ref
            // checks.
            if (!x.TryGetProperty("name", out var nm) || nm.ValueKind != JsonValueKind.Array || nm.GetArrayLength() != 2)
                throw new FormatException($"layout: {w} needs 'name' [table, entry]");
            (int, int)? cell = null;
            // Cell is optional, but when present it must be exactly two values that each fit in an
            // int, as in [4, 7].
            if (x.TryGetProperty("cell", out var ce))
            {
                if (ce.ValueKind != JsonValueKind.Array || ce.GetArrayLength() != 2
                    || !ce[0].TryGetInt32(out var cx) || !ce[1].TryGetInt32(out var cz))
                    throw new FormatException($"layout: {w} 'cell' must be [cx, cz]");
                // Stored as (cx, cz) in the order given; the values themselves are not
                // range-checked.
                cell = (cx, cz);
            }
            // Read with GetInt32 and no shape check, so a non-number minX throws from JsonElement
            // rather than with a layout message.
            int? minX = x.TryGetProperty("minX", out var mx) ? mx.GetInt32() : null;
            // Region ids are copied into a new collection in array order, and duplicates are kept.
            // The name pair becomes a MsgRef of (table, entry).
            rules.Add(new([.. rg.EnumerateArray().Select(r => r.GetInt32())], new(nm[0].GetInt32(), nm[1].GetInt32()), cell, minX));
        }
        return rules;
    }

    /// <summary>A (table, entry) pair as MsgRef — several of the walk's message
    /// names are dispatch pairs.</summary>
    private static MsgRef Ref(JsonElement o, string name)
    {
        // The message always says "walk needs", even for nested callers; a bad spots labelNames
        // reads "walk needs 'labelNames' [table, entry]".
        if (!o.TryGetProperty(name, out var r) || r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != 2)
            throw new FormatException($"layout: walk needs '{name}' [table, entry]");
        // Both elements are read with GetInt32, so non-number entries throw from JsonElement.
        return new MsgRef(r[0].GetInt32(), r[1].GetInt32());
    }

    /// <summary>
    /// A chain is an object with a "base" and an "offsets" array, read into a PointerChain without
    /// regard to the offsets' count.
    /// </summary>
    private static PointerChain Chain(JsonElement o, string name)
    {
        // As in Ref, the error names only the key, for example "walk needs 'table'", whichever
        // nested object it came from.
        if (!o.TryGetProperty(name, out var c) || c.ValueKind != JsonValueKind.Object)
            throw new FormatException($"layout: walk needs '{name}'");
        // Base may be any shape GameLayout.ParseHex accepts, since it is handed over unchecked.
        if (!c.TryGetProperty("base", out var b)) throw new FormatException($"layout: walk.{name} needs 'base'");
        // Unlike Hex, base goes through ParseHex even when it is a plain JSON number.
        ulong @base = GameLayout.ParseHex(b);
        // Assigned only after the offsets check below, so the chain is never built from a missing
        // list.
        ulong[] offsets;
        // A missing or non-array offsets value fails; writing "offsets": [] is how a layout gives
        // a chain with no steps.
        if (!c.TryGetProperty("offsets", out var o2) || o2.ValueKind != JsonValueKind.Array)
            throw new FormatException($"layout: walk.{name} needs 'offsets'");
        // Each offset goes through ParseHex in array order; that order is the order the
        // PointerChain receives them.
        offsets = [.. o2.EnumerateArray().Select(GameLayout.ParseHex)];
        return new PointerChain(@base, offsets);
    }

    /// <summary>
    /// Shared reader for every offset-like ulong field; it accepts two spellings, a number or a
    /// ParseHex-readable value.
    /// </summary>
    private static ulong Hex(JsonElement o, string name)
    {
        // Presence is the only check before reading. A JSON null or boolean reaches ParseHex
        // unchanged.
        if (!o.TryGetProperty(name, out var v)) throw new FormatException($"layout: walk needs '{name}'");
        // GetUInt64 throws when the number is negative, fractional or too large, so 16 is accepted
        // but -1 or 1.5 fails from JsonElement.
        return v.ValueKind == JsonValueKind.Number ? v.GetUInt64() : GameLayout.ParseHex(v);
    }

    /// <summary>
    /// Positive-int reader used for counts, sizes and ids.
    /// </summary>
    private static int Int(JsonElement o, string name)
    {
        // Zero, negatives, strings, and numbers outside the int range all give the same "positive"
        // error. This is why optional int fields can use 0 as their "absent" marker.
        if (!o.TryGetProperty(name, out var v) || !v.TryGetInt32(out var i) || i <= 0)
            throw new FormatException($"layout: walk needs a positive '{name}'");
        return i;
    }

    /// <summary>The people's <c>animals</c> table, person -> word. Absent means none.</summary>
    private static Dictionary<int, string> Animals(JsonElement o)
    {
        // Absent means no animals, so the empty dictionary is returned and WalkPeople always gets
        // a non-null table.
        var dict = new Dictionary<int, string>();
        // Only a missing key is treated as empty; a present value that is not an object fails on
        // the next check.
        if (!o.TryGetProperty("animals", out var a)) return dict;
        // Any other kind, such as an array or a string, is rejected rather than ignored.
        if (a.ValueKind != JsonValueKind.Object)
            throw new FormatException("layout: walk.people.animals must be { \"person\": \"word\" }");
        // Keys are persons and values are words. A repeated key leaves the later value, because
        // the loop assigns through the indexer.
        foreach (var e in a.EnumerateObject())
        {
            // NumberStyles.None admits digits only, so "12" is accepted while "+12", " 12" and
            // "-1" are rejected.
            if (!int.TryParse(e.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var person))
                throw new FormatException("layout: walk.people.animals keys must be persons");
            // The word must be a non-empty string; "" fails here, and a non-string value throws
            // from GetString before this check runs.
            dict[person] = e.Value.GetString() is { Length: > 0 } w ? w
                : throw new FormatException($"layout: walk.people.animals.{e.Name} needs a word");
        }
        // Returned as a fresh dictionary built only from the validated entries.
        return dict;
    }

    /// <summary>[[from, to], …] ranges; absent means none.</summary>
    private static (int, int)[] Ranges(JsonElement o, string name)
    {
        // A missing key or any non-array value yields an empty array. Unlike Animals, a wrongly
        // shaped value is silently treated as none.
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return [];
        // Each element must be a two-element array and is kept as (from, to) in layout order, for
        // example [[3, 9]] becomes (3, 9). Nothing checks that from is no greater than to.
        return [.. v.EnumerateArray().Select(r =>
            r.ValueKind == JsonValueKind.Array && r.GetArrayLength() == 2
                ? (r[0].GetInt32(), r[1].GetInt32())
                : throw new FormatException($"layout: walk.{name} needs [from, to] pairs"))];
    }
}
