/*
 * Drives one FlightContinuity through a fixed run of stages and checks the cloth mode each tick
 * returns and whether the main stays committed.
 */
using physicschute;
using Xunit;

public class FlightPolicyTests
{
    [Fact]
    public void MainContinuityCommitsOnFullAndHoldsOnlySimulatedCloth()
    {
        var c = new FlightContinuity();
        Assert.Equal(ClothMode.Remove, c.Tick(FlightStage.Active, true, false, 0.02f).Mode);
        Assert.Equal(ClothMode.Reefed, c.Tick(FlightStage.Semi, false, false, 0.02f).Mode);
        // With the same true flag that gave Remove on the first tick, Semi right after a Reefed
        // tick gives Hold.
        Assert.Equal(ClothMode.Hold, c.Tick(FlightStage.Semi, true, false, 0.02f).Mode);
        Assert.Equal(ClothMode.Full, c.Tick(FlightStage.Full, false, false, 0.02f).Mode);
        Assert.True(c.MainCommitted);
        Assert.Equal(ClothMode.Remove, c.Tick(FlightStage.Stowed, false, false, 0.02f).Mode);
        Assert.False(c.MainCommitted);
    }
}
