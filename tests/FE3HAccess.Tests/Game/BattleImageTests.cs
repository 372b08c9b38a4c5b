/*
 * Runs the battle readers against a live Eden process that serves memory images from stubs/eden,
 * read through the shipped 1.2.0 US layout. The constructor writes the image file, starts the
 * process, and parses the guest arena from its first load line. It then builds one BattleContext
 * over that process's memory. Show replaces the image, and once the process is running it waits
 * for the next load line, so each Map read afterwards sees the new state. Every reader speaks into
 * _said, and the tests compare what was said. The "eden" collection keeps these tests from running
 * in parallel with each other.
 */
using System.Diagnostics;
using FE3HAccess.Game;
using FE3HAccess.Memory;
using Xunit;

namespace FE3HAccess.Tests.Game;

/// <summary>The battle readers over the shipped layout and the Eden stand-in's battle images
/// (stubs/build/eden, LD_LIBRARY_PATH=stubs/build), each image shown by rewriting the one Eden reads.</summary>
[Collection("eden")]
public sealed class BattleImageTests : IDisposable
{
    /// <summary>
    /// The main address handed to the context and to every snapshot and unit read.
    /// </summary>
    private const ulong Main = 0x80000000;
    /// <summary>
    /// The open windows passed to the forecast and combat readers while a fight is shown; an empty
    /// list means the windows have closed.
    /// </summary>
    private static readonly UiWidget[] Fight = [new(0, 0, 0xC0770), new(0, 0, 0xC0710)];
    /// <summary>
    /// GetTempFileName creates an empty file, which Show overwrites before Eden starts.
    /// </summary>
    private readonly string _image = Path.GetTempFileName();
    private readonly Process _eden;
    private readonly BattleLayout _layout;
    private readonly BattleContext _ctx;
    private readonly List<string> _said = [];

    public BattleImageTests()
    {
        // _eden is still null here, so Show does not wait for a load line; Start reads the file
        // afterwards.
        Show("battle.mem");
        _eden = EdenStandIn.Start(_image);
        // The first line Eden prints after loading carries the arena base that GuestMemory needs.
        var arena = EdenStandIn.Arena(Loaded());
        var shipped = GameLayout.Load(Path.Combine(AppContext.BaseDirectory, "layouts", "fe3h-1.2.0-us.json"));
        _layout = shipped.Battle!;
        _ctx = new BattleContext(new GuestMemory(WindowsProcessMemory.Open(_eden.Id), arena), Main, _layout, shipped.Menus!.UiText);
    }

    public void Dispose()
    {
        _eden.Kill();
        _eden.Dispose();
        File.Delete(_image);
    }

    /// <summary>
    /// Waits at most ten seconds for a line; on a timeout Result throws, and the test fails instead
    /// of hanging.
    /// </summary>
    private string Loaded() => _eden.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result!;

    // One of stubs/eden's images, with more lines; Eden re-reads it once a running one sees it change.
    private void Show(string image, string more = "")
    {
        // Written aside and moved in, so Eden never loads half a file.
        File.WriteAllText(_image + ".new", $"include {Path.Combine(EdenStandIn.Repo(), "stubs", "eden", image)}\n{more}\n");
        // Overwrite is on, so the move replaces the old image in one step.
        File.Move(_image + ".new", _image, true);
        if (_eden != null) Assert.StartsWith("eden: pid", Loaded());
    }

    /// <summary>
    /// A new snapshot on each access, so a read made after Show reflects the new image.
    /// </summary>
    private BattleSnapshot Map => BattleReader.Snapshot(_ctx.Mem, Main, _layout);

    [Fact]
    public void TheSquareSaysItsTerrainsAvoidAndDefence()
    {
        // With the cursor on the Bandit in battle.mem, one line is said, giving name, HP, terrain,
        // square, bonuses and class.
        new CursorReader(_said.Add).Update(_ctx, Map);
        Assert.Equal("Bandit, 20 of 25. Forest. 7, 4. Avoid plus 20, defence plus 1. Brigand", Assert.Single(_said));
    }

    [Fact]
    public void ThePathGoesRoundTheWallTurnByTurn()
    {
        // The player's unit selected (its inventory) and the cursor on it; the route is to the Bandit.
        Show("battle.mem", "0x200003018 u64 0x2000100C0\n0x200003000 i32 1\n0x200003004 i32 2");
        // The two callbacks are ignored here; only the spoken route matters.
        new Navigator(_said.Add, _ => { }, () => 0).FullPath(_ctx, Map);
        Assert.Equal("This turn: 2 right, 2 down. Next turn: 2 down, 2 right. Turn 3: 1 right, 2 up", Assert.Single(_said));
    }

    [Fact]
    public void TheCategoryKeysReachTheTargetDestinationAndTheChest()
    {
        var nav = new Navigator(_said.Add, _ => { }, () => 0);
        // From the start, CategoryLast lands on target destinations and CategoryPrev steps back to
        // chests, one line each.
        nav.CategoryLast(_ctx, Map);
        nav.CategoryPrev(_ctx, Map);
        Assert.Equal(["Target destinations, 1. Target destination. 3 down, 2 right", "Chests, 1. Chest. 2 up, 2 right"], _said);
    }

    [Fact]
    public void ThePlannedAttackSaysItsNumbers()
    {
        var threat = new ThreatReader(_said.Add);
        // The threat line is only spoken after ReachWaitPolls updates, so a single Update would
        // say nothing.
        for (var i = 0; i < ThreatReader.ReachWaitPolls; i++) threat.Update(_ctx, Map);
        Assert.Equal("Will attack Byleth with Iron Axe, Mt 9, Hit 71. Can reach: Byleth.", Assert.Single(_said));
    }

    [Fact]
    public void AnEnemyThatReachesNobodyHasTheCantReachBuffer()
    {
        // The player's square out of the Bandit's range.
        Show("battle.mem", "0x200007104 u8 0");
        var units = BattleReader.Units(_ctx.Mem, Main, _layout);
        // The per-unit lookup is never used in this case; only the last buffer's heading is
        // checked.
        var buffers = ThreatReader.EnemyBuffers(_ctx, Map, units, units.Single(u => u.Team == 1), _ => null!);
        Assert.Equal("Can't reach your units.", buffers.Last().Heading);
    }

    [Fact]
    public void TheEnemyPhaseAndBothLogRecordsOfItsTurnAreSaid()
    {
        // The first update over battle.mem sets the baseline, so only records added in the enemy
        // image are said.
        var log = new BattleLogReader(_said.Add, (_, _) => false);
        log.Update(_ctx, Map, false);
        Show("battle-enemy.mem");
        new PhaseReader(_said.Add).Update(_ctx, Map);
        log.Update(_ctx, Map, false);
        Assert.Equal(["Enemy Phase", "Bandit dealt 5 damage to Byleth.", "Bandit took action."], _said);
    }

    // The fight's forecast, then its end: the windows gone, HP 26 and 8, Byleth's exp 20 to 50.
    private void PlayFight(string image, string played = "")
    {
        // The combat reader first sees no windows. The forecast reader then speaks once the fight
        // image is shown. The HP values change next, then the experience, and after that enough
        // window-less polls pass to reach the end and settle.
        var combat = new CombatReader(_said.Add);
        combat.Update(_ctx, Map, []);
        Show(image);
        new ForecastReader(_said.Add).Update(_ctx, Map, Fight);
        combat.Update(_ctx, Map, Fight);
        Show(image, played + "\n0x200010108 u8 8\n0x200010008 u8 26");
        combat.Update(_ctx, Map, Fight);
        Show(image, played + "\n0x200010108 u8 8\n0x200010008 u8 26\n0x200010010 u8 50");
        for (var i = 0; i < CombatReader.EndPolls + CombatReader.SettlePolls + 1; i++) combat.Update(_ctx, Map, []);
    }

    [Fact]
    public void AFightWithoutAStrikeListSaysItsResultAndTheExperience()
    {
        PlayFight("battle-fight.mem");
        // Experience going from 20 to 50 is said as the 30 gained.
        Assert.Equal(["Bandit, 7, 4. Byleth: HP 30, after 26. Damage 12. Hit 85. Crit 3. Bandit: HP 20, after 8. Damage 4. Hit 60. Crit 0",
            "Byleth deals 12 damage. Bandit: HP 8 of 25. Bandit deals 4 damage. Byleth: HP 26 of 30", "Byleth: 30 Experience"], _said);
    }

    [Fact]
    public void AFightWithAStrikeListSaysEachStrike()
    {
        PlayFight("battle-strikes.mem", "0x200042117 u8 1\n0x200042157 u8 1");
        // Skip(1) drops the forecast line, which the strike list does not change.
        Assert.Equal(["Byleth hits for 12", "Bandit counters for 4", "Bandit: HP 8 of 25. Byleth: HP 26 of 30", "Byleth: 30 Experience"], _said.Skip(1));
    }
}
