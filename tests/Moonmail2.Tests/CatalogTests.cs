/*
 * Checks the game's catalog rules directly, without the engine running. It covers picking and
 * validating a crew of carriers, building a cell id from an arena and terrain and splitting it
 * back, which pairings are offered, which cells each spacing option fits, and how a saved friend
 * match read from JSON is judged. Nothing is shared between the tests except MM2Spacing's static
 * arena-load state, which the spacing test begins and then reverts.
 */
using System;
using System.Collections.Generic;
using Moonmail2;
using Xunit;

public class CatalogTests
{
    [Fact]
    public void CrewTakesTwoDistinctAvailableCarriers()
    {
        // Dot is the only kind this predicate marks as unavailable.
        var crew = new MM2CrewSelection((k) => k != CarrierKind.Dot);
        // Pick gives an empty string when it takes a carrier and a message when it refuses. Here
        // the first Post is taken, the second Post is refused as a repeat, Dot is refused by the
        // predicate, and Zip fills the second slot.
        Assert.Equal("", crew.Pick(0, CarrierKind.Post));
        Assert.NotEqual("", crew.Pick(0, CarrierKind.Post));
        Assert.NotEqual("", crew.Pick(0, CarrierKind.Dot));
        Assert.Equal("", crew.Pick(0, CarrierKind.Zip));
        Assert.True(crew.Full(0));
        // With two carriers held, a pick of a further available kind is refused, and the held pair
        // still passes ValidCrew.
        Assert.NotEqual("", crew.Pick(0, CarrierKind.Cargo));
        Assert.True(MM2CrewSelection.ValidCrew(crew.Crew(0)));
        Assert.False(MM2CrewSelection.ValidCrew(new[] { CarrierKind.Zip, CarrierKind.Zip }));
        // With only Post allowed there is no second distinct kind, so RandomPair gives null.
        var pair = MM2CrewSelection.RandomPair(new Random(3), (k) => k == CarrierKind.Post || k == CarrierKind.Cargo);
        Assert.True(MM2CrewSelection.ValidCrew(pair));
        Assert.Null(MM2CrewSelection.RandomPair(new Random(3), (k) => k == CarrierKind.Post));
    }

    [Fact]
    public void CellIdsSplitBackAndUnknownCellsAreRefused()
    {
        // Each offered arena-and-kind pair, built into a cell id, must split back to the same
        // arena and kind.
        foreach (var cell in MM2CrewSelection.OfferedCells(null))
        {
            string arena, model;
            MM2TerrainKind kind;
            Assert.True(MM2ArenaSuiteProof.TrySplit(MM2TerrainSelection.CellId(cell.Key, cell.Value), out arena, out model, out kind));
            Assert.Equal(cell, new KeyValuePair<string, MM2TerrainKind>(arena, kind));
        }
        // A bare arena id is refused, as are two double-dash ids; the second pairs silica with the
        // boulder terrain, which the next test shows is not offered.
        Assert.False(MM2ArenaSuiteProof.TrySplit("lunar-turquoise", out _, out _, out _));
        Assert.False(MM2ArenaSuiteProof.TrySplit("lunar-moon--ridge", out _, out _, out _));
        Assert.False(MM2ArenaSuiteProof.TrySplit("lunar-silica--boulder", out _, out _, out _));
    }

    [Fact]
    public void TerrainPairingAndTheSavedPreferenceRestore()
    {
        // Silica offers two levels but not the breakable boulder, which counts as retired and
        // whose Unavailable text is a full sentence. The classic standard terrain is not eligible
        // online.
        Assert.True(MM2TerrainSelection.Offered("lunar-silica", MM2TerrainKind.TwoLevels));
        Assert.False(MM2TerrainSelection.Offered("lunar-silica", MM2TerrainKind.BreakableBoulder));
        Assert.True(MM2TerrainSelection.RosterRetired("lunar-silica", MM2TerrainKind.BreakableBoulder));
        Assert.EndsWith(".", MM2TerrainSelection.Unavailable("lunar-silica", MM2TerrainKind.BreakableBoulder));
        Assert.False(MM2TerrainSelection.OnlineEligible("classic", MM2TerrainKind.Standard));
        // A saved terrain is an int; the scene folds it back through the legacy trio.
        foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
            Assert.Equal(kind, MM2TerrainSelection.From(MM2TerrainSelection.LayoutFor(kind), MM2TerrainSelection.LayeredFor(kind),
                kind == MM2TerrainKind.BreakableBoulder));
        // A central ridge combined with the two-levels preset matches no kind, so From throws.
        Assert.Throws<ArgumentException>(() => MM2TerrainSelection.From(MM2LayoutKind.CentralRidge, MM2LayeredPreset.TwoLevels, false));
    }

    [Fact]
    public void SpacingFitsOnlyCellsWhoseFloorsHoldTheMovedSpawns()
    {
        // The Original bank holds exactly one entry per offered cell.
        Assert.Equal(MM2CrewSelection.OfferedCells(null).Count, MM2Spacing.Bank(MM2SpacingOption.Original).Length);
        // The turquoise two-level floor holds Closer15's moved spawns but not Uniform30's, so
        // Uniform30's bank is the smaller.
        Assert.True(MM2Spacing.Fits("lunar-turquoise--two-levels", MM2SpacingOption.Closer15));
        Assert.False(MM2Spacing.Fits("lunar-turquoise--two-levels", MM2SpacingOption.Uniform30));
        Assert.True(MM2Spacing.Fits("lunar-turquoise--ridge", MM2SpacingOption.Uniform30));
        Assert.True(MM2Spacing.Bank(MM2SpacingOption.Uniform30).Length < MM2Spacing.Bank(MM2SpacingOption.Closer15).Length);
        // After a begin with the ridge cell the applied option is Original; RevertArenaLoad then
        // closes the begin, because this state is static and later tests read it.
        MM2Spacing.BeginArenaLoad(true, "lunar-turquoise--ridge");
        Assert.Equal(MM2SpacingOption.Original, MM2Spacing.Applied);
        MM2Spacing.RevertArenaLoad();
    }

    /// <summary>
    /// Builds a play-phase match where only the arena and player A's crew vary; four identical unit
    /// records and an empty terrain run list fill the state.
    /// </summary>
    static MM2FriendMatch SavedMatch(string arena, string crewA)
    {
        const string unit = "{\"xBits\":0,\"yBits\":0,\"hpBits\":1120403456}";
        // "you" is 1, so the opponent read back is seat 0's callsign, Ada.
        return MM2FriendMatch.From(MM2FriendJson.Parse("{\"id\":\"m1\",\"you\":1,\"phase\":\"play\",\"resolver\":\"mm2r-1\","
            + "\"players\":[{\"seat\":0,\"callsign\":\"Ada\"},{\"seat\":1,\"callsign\":\"Bo\"}],"
            + "\"setup\":{\"arena\":\"" + arena + "\",\"terrain\":1,\"seed\":9,\"first\":0,\"crewA\":" + crewA + ",\"crewB\":[3,4]},"
            + "\"state\":{\"schema\":\"mm2s1\",\"turn\":1,\"aliveMask\":15,\"units\":[" + unit + "," + unit + "," + unit + "," + unit + "],"
            + "\"terrain\":{\"columns\":96,\"rows\":48,\"enc\":\"mm2t1\",\"runs\":\"\",\"hash\":0}}}"));
    }

    [Fact]
    public void SavedMatchReadsAndRefusesCellsAndCrewsThisBuildCannotPlay()
    {
        var match = SavedMatch("lunar-turquoise", "[0,2]");
        Assert.Null(match.Problem());
        Assert.Equal("Ada", match.Opponent);
        // Crew [0,2] reads back as Post and Cargo.
        Assert.Equal(new[] { CarrierKind.Post, CarrierKind.Cargo }, match.CrewKinds(0));
        // The classic arena gives a problem naming the arena, and [2,2] repeats a kind, so the
        // crews are invalid.
        Assert.Contains("arena", SavedMatch("classic", "[0,2]").Problem());
        Assert.Equal("The match crews are invalid.", SavedMatch("lunar-turquoise", "[2,2]").Problem());
    }
}
