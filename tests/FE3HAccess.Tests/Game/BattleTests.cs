/*
 * Tests Pathfinder on small hand-made grids, and tests the battle readers over BattleWorld's fake
 * memory. BattleWorld writes three units: the player at (0, 0), a Bandit at (3, 0) and an Archer
 * at (5, 5). The readers are checked on what they say.
 */
using FE3HAccess.Game;
using Xunit;

namespace FE3HAccess.Tests.Game;

public sealed class PathfinderTests
{
    /// <summary>
    /// Every square costs 1, so each step uses one point of movement.
    /// </summary>
    private static PathGrid Open(int w, int h)
    {
        var g = new PathGrid(w, h);
        for (var x = 0; x < w; x++)
            for (var y = 0; y < h; y++)
                g.Cost[x, y] = 1;
        return g;
    }

    [Fact]
    public void FindGoesRoundAWallThroughAnAllyAndStopsOnlyWhereItMay()
    {
        // A wall at x = 2 on rows 0-1; the only gap, (2, 2), holds an ally.
        var g = Open(5, 3);
        // A cost of -1 makes the square a wall that no route enters.
        g.Cost[2, 0] = g.Cost[2, 1] = -1;
        // An occupied square can be passed through, but no turn may end on it.
        g.Occupied[2, 2] = true;
        // From (0, 0) to (4, 0) with 4 moves per turn.
        var route = Pathfinder.Find(g, new Pt(0, 0), new HashSet<Pt> { new(4, 0) }, 4);

        Assert.NotNull(route);
        // The 9 squares, start included, are (0,0) (0,1) (0,2) (1,2) (2,2) (3,2) (4,2) (4,1)
        // (4,0).
        Assert.Equal(9, route.Path.Count);
        Assert.Contains(new Pt(2, 2), route.Path);
        // Four squares reach the ally's square, where no turn can end: the first turn stops short.
        Assert.Equal([3, 7, 8], route.TurnEnds);

        // A blocked square cannot be passed at all, and the gap was the only way round, so Find
        // returns null.
        g.Blocked[2, 2] = true; // an enemy in the gap
        Assert.Null(Pathfinder.Find(g, new Pt(0, 0), new HashSet<Pt> { new(4, 0) }, 4));
    }

    [Fact]
    public void AttackSquaresRingALargeTargetAndSayTurnsWithTheCamera()
    {
        // The expected set is every square one step outside the 2×2 block from (2, 2) to (3, 3),
        // without its corners.
        var squares = Pathfinder.AttackSquares(Open(6, 6), new Pt(2, 2), 1, 1, 2);
        Assert.Equal(new HashSet<Pt> { new(2, 1), new(3, 1), new(1, 2), new(1, 3), new(4, 2), new(4, 3), new(2, 4), new(3, 4) },
            squares.ToHashSet());
        // With up going east, south is to the right and east is up.
        Assert.Equal("2 right, 1 up", Pathfinder.Say(Pathfinder.Straight(new Pt(0, 0), new Pt(1, 2)), 1));
    }
}

public sealed class BattleReaderTests
{
    private static readonly BattleSnapshot Map = new(1, 0, 0, 0, false, 8, 8);

    private static BattleWorld World()
    {
        // The Bandit has base HP 22 and class 1, which gets a bonus of 3 below, so its maximum is
        // 22 + 3 = 25.
        var w = new BattleWorld()
            .Unit(0, 0, 0, 0, 30, 30)
            .Unit(1, 1, 3, 0, 20, 22, cls: 1, name: "Bandit")
            .Unit(2, 1, 5, 5, 18, 18, name: "Archer");
        w.ClassHpBonus(1, 3);
        return w;
    }

    [Fact]
    public void FogHidesTheUnitOnAFogSquare()
    {
        var w = World();
        // With fog on, a sight cell of 1 at the Archer's square hides slot 2, because team 1 is a
        // fog team.
        w.Scalar("fogFlag", 1);
        w.Cell("sight", 5, 5, 1);
        var slots = BattleReader.Units(w.Ctx.Mem, w.Ctx.Main, w.Ctx.Layout).Select(u => u.Slot);
        Assert.Equal([0, 1], slots);
    }

    [Fact]
    public void CursorOnAnEnemySpeaksItsNameAndHp()
    {
        var said = new List<string>();
        new CursorReader(said.Add).Update(World().Ctx, Map with { CursorX = 3 });
        Assert.StartsWith("Bandit, 20 of 25", Assert.Single(said));
    }

    [Fact]
    public void ForecastSpeaksBothSides()
    {
        var w = World();
        // defX 3 with defY left at 0 puts the defender on the Bandit's square. The player takes 6
        // × 1 = 6, going from 30 to 24. The Bandit takes 12 × 2 = 24 against its 20 HP, so it is
        // left at 0.
        foreach (var (n, v) in new[] { ("atkHp", 30), ("atkMt", 12), ("atkHit", 85), ("atkCrit", 5), ("atkCount", 2),
                     ("defX", 3), ("defHp", 20), ("defMt", 6), ("defHit", 60), ("defCount", 1) })
            w.Scalar(n, v);
        var said = new List<string>();
        // Class 0x77 is the layout's forecast window class, and without it nothing is said.
        new ForecastReader(said.Add).Update(w.Ctx, Map, [new UiWidget(0, 0, 0x77)]);
        var line = Assert.Single(said);
        Assert.Contains("Byleth: HP 30, after 24", line);
        Assert.Contains("Damage 12, twice", line);
        Assert.Contains("Bandit: HP 20, after 0", line);
        Assert.Contains("Hit 60", line);
    }

    [Fact]
    public void NavigatorItemsStepThroughTheEnemiesThenHitTheEdge()
    {
        var w = World();
        var said = new List<string>();
        var edges = 0;
        // The last callback counts edge hits, each of which is also spoken.
        var nav = new Navigator(said.Add, _ => { }, () => 0, () => edges++);
        nav.ItemNext(w.Ctx, Map);
        nav.ItemNext(w.Ctx, Map);
        // The third step finds no third enemy, so it hits the edge instead of speaking.
        nav.ItemNext(w.Ctx, Map);
        Assert.Equal(2, said.Count);
        Assert.StartsWith("Enemies, 2. Bandit, 20 of 25", said[0]);
        Assert.EndsWith("3 right", said[0].TrimEnd('.'));
        Assert.StartsWith("Archer", said[1]);
        Assert.EndsWith("5 down, 5 right", said[1].TrimEnd('.'));
        Assert.Equal(1, edges);
    }
}
