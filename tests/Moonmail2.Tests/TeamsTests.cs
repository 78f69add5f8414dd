/*
 * Unit tests for MM2Teams turn rotation, knock-outs and win or draw detection, each building a
 * fresh instance.
 */
using Moonmail2;
using Xunit;

public class TeamsTests
{
    [Fact]
    public void AdvanceAlternatesSidesAndWalksEachSideInOrder()
    {
        var teams = new MM2Teams(2, 2);
        var order = new int[4];
        for (int i = 0; i < 4; i++) { Assert.True(teams.Advance()); order[i] = teams.ActiveUnit; }
        // With MM2Teams(2, 2), four advances yield units 2, 1, 3, 0, and Turn then reads 5.
        Assert.Equal(new[] { 2, 1, 3, 0 }, order);
        Assert.Equal(5, teams.Turn);
    }

    [Fact]
    public void KnockedOutUnitIsSkipped()
    {
        var teams = new MM2Teams(2, 2);
        teams.KnockOut(3);
        // Without the knock-out, the third advance would land on unit 3; here the test expects 2.
        teams.Advance(); teams.Advance(); teams.Advance();
        Assert.Equal(2, teams.ActiveUnit);
    }

    [Fact]
    public void WinnerEndsTheQueueAndRefusesShots()
    {
        var teams = new MM2Teams(2, 1);
        Assert.False(teams.CommitShot(1));
        Assert.True(teams.CommitShot(0));
        Assert.False(teams.CommitShot(0));
        // After unit 0's one accepted shot, knocking out units 2 and 3 makes Winner 0, and Advance
        // then returns false.
        teams.KnockOut(2); teams.KnockOut(3);
        Assert.Equal(0, teams.Winner);
        Assert.False(teams.Advance());
    }

    [Fact]
    public void BothSidesWipedOutIsADraw()
    {
        var teams = new MM2Teams(2, 2);
        for (int u = 0; u < 4; u++) teams.KnockOut(u);
        Assert.Equal(MM2Teams.DrawWinner, teams.Winner);
        Assert.False(teams.CommitShot(0));
    }
}
