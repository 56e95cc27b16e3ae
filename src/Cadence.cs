using System;

// The loop's tick schedule: fixed deadlines on the capture clock (ms since start), first one at 0.
internal sealed class Cadence
{
    private readonly double period; private double next;
    public long MissedDeadlines { get; private set; }
    public double MaxLatenessMs { get; private set; }
    public Cadence(int fps) { period=1000.0/fps; }
    public double Remaining(double now) => next-now;
    public void Advance(double now)
    {
        if(now>next) MaxLatenessMs=Math.Max(MaxLatenessMs,now-next);
        next+=period;
        // Deadlines that passed without a tick are counted, not caught up: the schedule restarts one
        // period after now, so a stall never turns into a burst of ticks.
        if(next<now){ MissedDeadlines+=1+(long)((now-next)/period); next=now+period; }
    }
}
