using System.Text;
using System.Text.Json;
using FE3HAccess.Game;
using FE3HAccess.Memory;

namespace FE3HAccess.Tests.Game;

/// <summary>
/// A small battle in fake memory: the layout parsed from JSON by the project's own parser, with
/// every record at a test address past Main, units written by <see cref="Unit"/>, and one message
/// table (person names from entry 0) for the names.
/// </summary>
internal sealed class BattleWorld
{
    internal const ulong Main = 0x100000;
    private const ulong Scalars = 0x1000, Units = 0x2000, Classes = 0x3000, Persons = 0x3400, Grids = 0x4000,
        PlayerName = 0x5000, Texts = 0x10000;
    private const int UnitStride = 0x40, Rows = 64;

    // Scalars are i32s, four bytes apart, in this order.
    private static readonly string[] ScalarNames = ["cursorX", "cursorY", "turn", "phase", "dangerShown",
        "mapCellsWide", "mapCellsHigh", "selectedUnit", "fogFlag",
        "atkX", "atkY", "atkHp", "atkMt", "atkHit", "atkCrit", "atkCount",
        "defX", "defY", "defHp", "defMt", "defHit", "defCrit", "defCount"];
    private static readonly string[] GridNames = ["terrain", "range", "danger", "sight"];

    internal readonly FakeProcess Proc = new();
    internal readonly BattleContext Ctx;
    private readonly List<string> _names = [];

    internal BattleWorld()
    {
        string Hex(ulong v) => $"\"0x{v:X}\"";
        string Chain(ulong b) => $"\"base\": {Hex(b)}, \"offsets\": []";
        string Table(ulong b, int count, int stride, string fields) =>
            $"{{ {Chain(b)}, \"count\": {count}, \"stride\": {Hex((ulong)stride)}, \"fields\": {{ {fields} }} }}";
        var unitFields = "\"slot\": [\"0x0\",\"u8\"], \"team\": [\"0x1\",\"u8\"], \"x\": [\"0x2\",\"u8\"], \"y\": [\"0x3\",\"u8\"], "
            + "\"flags\": [\"0x4\",\"u8\"], \"hp\": [\"0x5\",\"u8\"], \"baseHp\": [\"0x6\",\"u8\"], \"level\": [\"0x7\",\"u8\"], "
            + "\"class\": [\"0x8\",\"u8\"], \"person\": [\"0xA\",\"u16\"], \"name\": [\"0xC\",\"u16\"], \"exp\": [\"0xE\",\"u8\"], "
            + "\"threat\": [\"0x34\",\"u32\"], \"planTargetX\": [\"0x38\",\"i8\"], \"planTargetY\": [\"0x39\",\"i8\"], "
            + string.Join(", ", BattleLayout.StatFields.Select((f, i) => $"\"{f}\": [\"0x{0x10 + i:X}\",\"u8\"]"));
        var json = $$"""
        {
          "scalars": { {{string.Join(", ", ScalarNames.Select((n, i) => $"\"{n}\": {{ {Chain(Scalars + (ulong)i * 4)}, \"type\": \"i32\" }}"))}} },
          "tables": {
            "units": {{Table(Units, 8, UnitStride, unitFields)}},
            "classes": {{Table(Classes, 4, 0x10, "\"hpBonus\": [\"0x0\",\"u8\"]")}},
            "terrainData": {{Table(Classes + 0x100, 4, 0x10, "")}},
            "moveCosts": {{Table(Classes + 0x200, 4, 0x10, "")}},
            "weapons": {{Table(Classes + 0x300, 1, 0x10, "")}},
            "persons": {{Table(Persons, 16, 4, "\"nameId\": [\"0x0\",\"u16\"]")}}
          },
          "grids": { {{string.Join(", ", GridNames.Select((n, i) => $"\"{n}\": {{ {Chain(Grids + (ulong)i * 0x400)}, \"stride\": \"0x1\", \"rowStride\": \"0x20\", \"field\": [\"0x0\",\"u8\"] }}"))}} },
          "texts": { "person": [0, 0], "class": [0, 100], "terrain": [0, 200], "phase": [0, 300], "turn": [0, 400] },
          "playerName": { {{Chain(PlayerName)}} },
          "inventory": { "offset": "0x20", "stride": "0x4", "slots": 5, "uses": "0x2" },
          "hudClasses": ["0x1"],
          "forecastClasses": ["0x77"],
          "fog": { "flag": "fogFlag", "grid": "sight", "bit": 1, "teams": [1], "shown": ["flags", 64],
                   "large": ["flags", 128], "largeShown": ["flags", 128], "largeOne": ["flags", 128] }
        }
        """;
        var layout = BattleLayout.Parse(JsonDocument.Parse(json).RootElement);
        Ctx = new BattleContext(new GuestMemory(Proc, 0), Main, layout, new PointerChain(Texts, []));
        Proc.WriteUtf8(Main + PlayerName, "Byleth");
    }

    internal void Scalar(string name, int value) => Proc.WriteU32(Main + Scalars + (ulong)Array.IndexOf(ScalarNames, name) * 4, (uint)value);

    /// <summary>Selects a unit: selectedUnit holds its inventory pointer.</summary>
    internal void Select(int slot) => Scalar("selectedUnit", (int)(Main + Units + (ulong)(slot * UnitStride) + 0x20));

    /// <summary>An enemy's threat set, its planned target square given.</summary>
    internal void Threat(int slot, int x, int y) =>
        Proc.WriteU32(Main + Units + (ulong)(slot * UnitStride) + 0x34, 1).Write(Main + Units + (ulong)(slot * UnitStride) + 0x38, [(byte)x, (byte)y]);

    internal void Cell(string grid, int x, int y, byte value) =>
        Proc.Write(Main + Grids + (ulong)Array.IndexOf(GridNames, grid) * 0x400 + (ulong)(y * 0x20 + x), [value]);

    /// <summary>A unit on the map (flags 0x3); a named one gets person slot+2 and its name in the
    /// message table, an unnamed one (person 0) is the player's own unit.</summary>
    internal BattleWorld Unit(int slot, int team, int x, int y, int hp, int baseHp, int cls = 0, string? name = null)
    {
        var person = name is null ? 0 : slot + 2;
        if (name is not null)
        {
            _names.Add(name);
            Proc.WriteU16(Main + Persons + (ulong)person * 4, (ushort)_names.Count);
            WriteTexts();
        }
        Proc.Write(Main + Units + (ulong)(slot * UnitStride), [(byte)slot, (byte)team, (byte)x, (byte)y, 3, (byte)hp, (byte)baseHp, 1, (byte)cls]);
        Proc.WriteU16(Main + Units + (ulong)(slot * UnitStride) + 0xA, (ushort)person);
        return this;
    }

    internal void ClassHpBonus(int cls, int bonus) => Proc.Write(Main + Classes + (ulong)cls * 0x10, [(byte)bonus]);

    // One table of Rows cells in one column: entry n (n ≥ 1) is the n-th name given.
    private void WriteTexts()
    {
        ulong t = Main + Texts + 8;
        Proc.WriteU32(Main + Texts, 1).WriteU32(Main + Texts + 4, 8).WriteU32(t, Rows).WriteU32(t + 4, 1);
        uint at = 8 + Rows * 4;
        for (var i = 0; i < _names.Count; i++)
        {
            Proc.WriteU32(t + 8 + (ulong)(i + 1) * 4, at).WriteUtf8(t + at, _names[i]);
            at += (uint)Encoding.UTF8.GetByteCount(_names[i]) + 1;
        }
    }
}
