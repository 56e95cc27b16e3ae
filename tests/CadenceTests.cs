/*
 * Drives Cadence at 30 fps with chosen capture-clock times. An on-time first tick moves the
 * deadline one period on, while a late tick records its lateness, counts the deadlines it skipped
 * and restarts one period after the late time.
 */
using Xunit;

public class CadenceTests
{
    const double Period = 1000.0 / 30;

    [Fact]
    public void DueAtOnceThenOnePeriodAfterAnOnTimeTick()
    {
        var c = new Cadence(30);
        Assert.True(c.Remaining(0) <= 0);
        c.Advance(0);
        Assert.Equal(Period, c.Remaining(0), 6);
        Assert.Equal((0L, 0.0), (c.MissedDeadlines, c.MaxLatenessMs));
    }

    [Fact]
    public void ALateTickCountsLatenessAndSkippedDeadlinesWithoutCatchUp()
    {
        var c = new Cadence(30);
        c.Advance(10);
        Assert.Equal((0L, 10.0), (c.MissedDeadlines, c.MaxLatenessMs));
        // The deadline at 33.3 taken at 120: those at 66.7 and 100 passed without a tick.
        c.Advance(120);
        Assert.Equal(120 - Period, c.MaxLatenessMs, 6);
        Assert.Equal(2, c.MissedDeadlines);
        Assert.Equal(Period, c.Remaining(120), 6);
    }
}
