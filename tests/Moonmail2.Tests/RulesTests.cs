/*
 * Tests the deterministic game rules without a duel: flight against the closed-form range, the
 * miss test, the terrain sweep, carving, falling and settling, body landing, splash falloff and
 * cover, per-turn wind, and saving and restoring a board. Most tests build a 200 × 40 grid of
 * 0.25-unit cells with Ground and Fill, wrap it in MM2LayeredTerrain and advance it with
 * MM2LayeredWorld.Step at a fixed 1/120 s. Hash recomputes the duel's board hash from public cell
 * queries, so two boards can be compared the way the duel compares them.
 */
using System;
using System.Collections.Generic;
using Moonmail2;
using Moonmail2.Friend;
using UnityEngine;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// The fixed simulation step of 1/120 s; Settle's cap of 1200 steps equals ten simulated
    /// seconds.
    /// </summary>
    const float Step = 1f / 120f;

    // 200 x 40 cells of 0.25 (x 0..50, y 0..10) with ground in rows 0..3 (top at y 1).
    static bool[] Ground()
    {
        var cells = new bool[200 * 40];
        // Cells are stored row-major at r * 200 + c with row 0 at the bottom, so four rows of 0.25
        // give a ground top at y 1.
        for (int r = 0; r < 4; r++) for (int c = 0; c < 200; c++) cells[r * 200 + c] = true;
        return cells;
    }

    static void Fill(bool[] cells, int c0, int c1, int r0, int r1)
    {
        // Both ranges are inclusive, so Fill(cells, 40, 40, …) fills a single column.
        for (int r = r0; r <= r1; r++) for (int c = c0; c <= c1; c++) cells[r * 200 + c] = true;
    }

    static int Solid(MM2LayeredTerrain model)
    {
        int n = 0;
        for (int r = 0; r < model.Rows; r++) for (int c = 0; c < model.Columns; c++) if (model.Occupied(c, r)) n++;
        return n;
    }

    // The duel's board hash: FNV-1a over occupied indices, then the falling count.
    static int Hash(MM2LayeredTerrain model)
    {
        uint hash = 2166136261u;
        for (int r = 0; r < model.Rows; r++)
            for (int x = 0; x < model.Columns; x++)
                if (model.Occupied(x, r)) hash = (hash ^ (uint)(r * model.Columns + x)) * 16777619u;
        // The falling count is mixed in last, so a board with cells still in the air hashes
        // differently from a settled one.
        return (int)((hash ^ (uint)model.FallingCount) * 16777619u);
    }

    static void Settle(MM2LayeredTerrain model, MM2LayeredBody[] bodies, bool[] alive)
    {
        // Stops as soon as nothing is falling; otherwise it gives up after 1200 steps.
        for (int i = 0; i < 1200 && model.FallingCount > 0; i++) MM2LayeredWorld.Step(model, bodies, alive, Step, 2);
    }

    [Fact]
    public void LaunchLandsWhereTheClosedFormSays()
    {
        // Starting at y 0.001 keeps the first segment above the flat ground, so the sweep doesn't
        // hit at t = 0.
        Vector2 origin = new Vector2(6f, 0.001f), velocity = MM2Ballistics.Launch(45f, 80f, 1);
        // The expected launch speed is 23 × 0.8 = 18.4, and at 45° the range is v²/g = 338.56 /
        // 9.8 ≈ 34.55, so the landing is expected near x 40.55.
        float speed = 23f * 0.8f, range = speed * speed / 9.8f;
        Func<float, float> flat = x => 0f;
        float t = 0f, fraction;
        while (!MM2Ballistics.SweepTerrain(MM2Ballistics.Position(origin, velocity, t, 0f),
            MM2Ballistics.Position(origin, velocity, t + Step, 0f), flat, out fraction))
        {
            t += Step;
            Assert.True(t < 10f, "the shot never came down");
        }
        // The landing point is found by moving the reported fraction through the last step.
        Vector2 landing = MM2Ballistics.Position(origin, velocity, t + fraction * Step, 0f);
        Assert.InRange(landing.x, 6f + range - 0.05f, 6f + range + 0.05f);
        Assert.InRange(landing.y, -0.01f, 0.01f);
    }

    [Fact]
    public void ShotOverNothingIsMissedButNotWhileHigh()
    {
        Vector2 origin = new Vector2(24f, 2f), velocity = MM2Ballistics.Launch(80f, 100f, -1);
        // A point 200 units up at t = 3 is not a miss, because a shot is not called missed while
        // it is still high.
        Assert.False(MM2Ballistics.Missed(new Vector2(24f, 200f), 3f));
        float t = 0f;
        // A steep 80° shot to the left, with wind 2.4, must eventually be reported as missed; the
        // 25 s limit keeps the loop from running forever.
        while (!MM2Ballistics.Missed(MM2Ballistics.Position(origin, velocity, t, 2.4f), t))
        {
            t += Step;
            Assert.True(t < 25f, "the shot was never missed");
        }
    }

    [Fact]
    public void SweepStopsAtTheFirstSolidCell()
    {
        var cells = Ground();
        Fill(cells, 80, 120, 16, 19); // a platform with its top at y 5
        var model = new MM2LayeredTerrain(200, 40, 0.25f, 0f, cells);
        MM2LayeredTerrain.Hit hit;
        // The platform top is 20 × 0.25 = 5, so a 0.2-radius ball stops with its centre at 5.2.
        // That is (9 − 5.2) / 10 = 0.38 of the way along the 10-unit sweep.
        Assert.True(model.Sweep(25f, 9f, 25f, -1f, 0.2f, out hit));
        Assert.InRange(hit.Y, 5.2f, 5.21f);
        Assert.Equal(25f, hit.X);
        Assert.InRange(hit.Fraction, 0.379f, 0.381f);
        Assert.Equal(1f, hit.NormalY, 3);
        // The clamped contact point starts clear, so a sweep leaving from it moves on.
        Assert.False(model.Sweep(hit.X, hit.Y, 25f, 9f, 0.2f, out hit));
    }

    [Fact]
    public void CarvedPillarTopFallsAndSettles()
    {
        var cells = Ground();
        // The pillar fills column 40 (x 10 to 10.25), and the cap reaches over into column 41.
        Fill(cells, 40, 40, 4, 20);   // a one-cell pillar from y 1 to 5.25
        Fill(cells, 40, 41, 21, 22);  // a small cap on it
        var model = new MM2LayeredTerrain(200, 40, 0.25f, 0f, cells);
        int before = Solid(model);
        // X 10.125 is the middle of column 40, and Y 3 is partway up the pillar, so the carve cuts
        // through the pillar and the cells above it come loose.
        int removed = model.Carve(new MM2LayeredTerrain.Hit { X = 10.125f, Y = 3f, NormalY = 1f });
        Assert.True(removed > 0);
        Assert.True(model.FallingCount > 0);
        Settle(model, new MM2LayeredBody[0], new bool[8]);
        Assert.Equal(0, model.FallingCount);
        // Falling cells are moved, not lost, so the solid count after settling is the count before
        // minus only the carved cells.
        Assert.Equal(before - removed, Solid(model));
        Assert.False(model.Occupied(41, 22));
        // Cell (41, 22) leaves its place, and column 41 comes to rest with a cell in row 4, the
        // first row above the ground.
        Assert.True(model.Occupied(41, 4));
    }

    [Fact]
    public void BodyOverACarvedFloorFallsAndLands()
    {
        var cells = Ground();
        Fill(cells, 60, 100, 16, 19); // platform top at y 5
        var model = new MM2LayeredTerrain(200, 40, 0.25f, 0f, cells);
        // The body stands on the platform that spans x 15 to 25.25 and is 5 high, and its floor id
        // is taken from the model at that spot.
        var body = new MM2LayeredBody(new MM2LayeredSpawn { X = 20f, Y = 5f, FloorId = model.FloorId(20f, 5f) });
        model.Carve(new MM2LayeredTerrain.Hit { X = 20f, Y = 5.2f, NormalY = 1f });
        var bodies = new[] { body };
        var alive = new bool[8]; alive[0] = true;
        // Runs up to 600 steps (5 s) and stops once the body is grounded below y 2, which is past
        // the platform.
        for (int i = 0; i < 600 && !(body.Grounded && body.Y < 2f); i++) MM2LayeredWorld.Step(model, bodies, alive, Step, 2);
        Assert.True(body.Grounded);
        // The body rests exactly on the ground top at y 1.
        Assert.Equal(1f, body.Y);
        Assert.False(body.Crushed);
    }

    [Fact]
    public void SplashFallsOffAndCoverBlocksIt()
    {
        // Damage falls with distance, is still above zero at 1.5 and is zero at 3.
        Assert.True(MM2Ballistics.SplashDamage(0.5f, false) > MM2Ballistics.SplashDamage(1.5f, false));
        Assert.True(MM2Ballistics.SplashDamage(1.5f, false) > 0f);
        Assert.Equal(0f, MM2Ballistics.SplashDamage(3f, false));
        Assert.True(MM2Ballistics.SplashDamage(0.5f, true) >= MM2Ballistics.SplashDamage(0.5f, false));
        var cells = Ground();
        // Columns 100 to 101 and rows 4 to 16 form a wall from x 25 to 25.5, reaching y 4.25.
        Fill(cells, 100, 101, 4, 16); // a wall from y 1 to 4.25 at x 25..25.5
        var model = new MM2LayeredTerrain(200, 40, 0.25f, 0f, cells);
        MM2LayeredTerrain.Hit hit;
        // The duel's cover line: radius 0 from the impact to the body centre.
        Assert.True(model.Sweep(24f, 1.2f, 26.5f, 2.1f, 0f, out hit) && hit.Fraction < 0.9999f);
        // At y 6 the line passes over the 4.25 wall and reaches the body unblocked.
        Assert.False(model.Sweep(24f, 6f, 26.5f, 6.1f, 0f, out hit));
    }

    [Fact]
    public void WindIsAPureFunctionOfSeedAndTurn()
    {
        var seen = new HashSet<int>();
        for (int turn = 1; turn <= 40; turn++)
        {
            // The same seed and turn must give the same level, within −4 to 4, with an
            // acceleration of the same sign. More than three distinct levels over 40 turns shows
            // the wind actually varies.
            int level = MM2SolarWind.LevelForTurn(20261101, turn);
            Assert.Equal(level, MM2SolarWind.LevelForTurn(20261101, turn));
            Assert.InRange(level, -4, 4);
            Assert.Equal(Math.Sign(level), Math.Sign(MM2SolarWind.Acceleration(level)));
            seen.Add(level);
        }
        Assert.True(seen.Count > 3);
    }

    [Fact]
    public void SavedBoardRoundTripKeepsTheHash()
    {
        var cells = Ground();
        Fill(cells, 60, 100, 16, 19);
        var played = new MM2LayeredTerrain(200, 40, 0.25f, 0f, cells);
        // The played board is carved and settled before export, so its runs differ from the
        // freshly built board's runs.
        played.Carve(new MM2LayeredTerrain.Hit { X = 16f, Y = 5.2f, NormalY = 1f });
        Settle(played, new MM2LayeredBody[0], new bool[8]);
        string text = FriendTerrainCodec.ToBase64(played.ExportSolidRuns(), 3);
        var restored = new MM2LayeredTerrain(200, 40, 0.25f, 0f, cells);
        // The two boards hash differently before the import, so the equal hashes afterwards come
        // from the imported runs.
        Assert.NotEqual(Hash(played), Hash(restored));
        // FriendPrepareOriginal is called before ImportSolidRuns, in the order the duel's restore
        // uses.
        restored.FriendPrepareOriginal();
        restored.ImportSolidRuns(FriendTerrainCodec.FromBase64(text, 3));
        Assert.Equal(Hash(played), Hash(restored));
        // This run list does not fit the board, and it is refused with ArgumentException rather
        // than partly applied.
        Assert.Throws<ArgumentException>(() => restored.ImportSolidRuns(new[] { 40, 2, 10, 1 }));
    }
}
