/*
 * Each test starts a fresh helper through Parent and reads its JSON lines by type. It writes
 * release commands as JSON lines and rewrites the window file to change the window's size or owner
 * mid-run. Next skips lines of other types but fails on any error line, so expected errors go
 * through Fails, which also requires exit code 1.
 */
using System.Diagnostics;
using Xunit;

// One test a job of the capture helper, through the stand-in build, with the test process as the parent.
public class JobTests
{
    static int Slot(System.Text.Json.JsonElement f) => f.GetProperty("slot").GetInt32();
    static string Handle(System.Text.Json.JsonElement f) => f.GetProperty("nativeHandle").GetString()!;

    [Fact]
    public void StartGivesReadyThenAFrameInEachSlot()
    {
        using var parent = new Parent(Parent.Init(Parent.Me));
        var ready = parent.Next("ready");
        Assert.Equal((640, 480, 3), (ready.GetProperty("width").GetInt32(), ready.GetProperty("height").GetInt32(), ready.GetProperty("slots").GetInt32()));
        // With three free slots, the first three frames fill slots 0, 1 and 2 in that order.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { Slot(parent.Next("frame")), Slot(parent.Next("frame")), Slot(parent.Next("frame")) });
    }

    [Fact]
    public void HeldSlotsDropFramesAndAReleaseFreesOne()
    {
        using var parent = new Parent(Parent.Init(Parent.Me));
        parent.Next("frame"); var held = parent.Next("frame"); parent.Next("frame");
        // Nothing is released, so all three slots stay held, and within ten stats lines the drop
        // count must become positive.
        Assert.Contains(Enumerable.Range(0, 10), _ => parent.Next("stats").GetProperty("drop").GetInt32() > 0);
        parent.Send("{\"release\":1}");
        var next = parent.Next("frame");
        // The freed slot 1 is filled again, but with a new native handle rather than that of the
        // frame it held before.
        Assert.Equal(1, Slot(next)); Assert.NotEqual(Handle(held), Handle(next));
        parent.Send("{\"release\":3}");
        parent.Fails("BAD_RELEASE");
    }

    [Fact]
    public void ReleaseOfAnIdleSlotFails()
    {
        // Sent with the init line, so it is read long before the third frame could fill slot 2.
        using var parent = new Parent(Parent.Init(Parent.Me) + "\n{\"release\":2}");
        // Slot 2 holds no frame yet, so releasing it counts as a duplicate release.
        parent.Fails("DUPLICATE_RELEASE");
    }

    [Fact]
    public void ResizeOnceEverySlotIsReleased()
    {
        using var parent = new Parent(Parent.Init(Parent.Me));
        var f = parent.Next("frame");
        // After the window shrinks, each frame read is released and the next one taken, until one
        // arrives at the new width or 100 rounds pass.
        parent.Window(Parent.Me, 320, 200);
        for (int i = 0; f.GetProperty("width").GetInt32() != 320; i++) {
            Assert.True(i < 100, "no frame of the new size");
            parent.Send($"{{\"release\":{Slot(f)}}}"); f = parent.Next("frame");
        }
        Assert.Equal(200, f.GetProperty("height").GetInt32());
    }

    [Theory]
    [InlineData(320, 200, "RESIZE_BUSY")]
    [InlineData(8193, 100, "SIZE_UNSUPPORTED")]
    public void ResizeFailures(int width, int height, string code)
    {
        using var parent = new Parent(Parent.Init(Parent.Me));
        // This frame is never released, so its slot stays held when the window changes.
        parent.Next("frame");
        parent.Window(Parent.Me, width, height);
        parent.Fails(code);
    }

    [Fact]
    public void StatsCarryCountsAndMetrics()
    {
        using var parent = new Parent(Parent.Init(Parent.Me));
        parent.Next("frame");
        var stats = parent.Next("stats");
        Assert.True(stats.GetProperty("sent").GetInt32() > 0);
        Assert.True(stats.TryGetProperty("drop", out _));
        var metrics = stats.GetProperty("metrics");
        foreach (var name in new[] { "cadenceMissedDeadlines", "maxCadenceLatenessMs", "gpuWaitTotalMs", "allocationTotalMs", "lastSourceAgeMs" })
            Assert.True(metrics.TryGetProperty(name, out _), name);
    }

    [Fact]
    public void EndsWhenStdinClosesOrTheParentExits()
    {
        using (var parent = new Parent(Parent.Init(Parent.Me))) {
            parent.Next("frame"); parent.CloseInput();
            // Closing stdin ends the helper normally, with an ended line and exit code 0.
            parent.Next("ended"); Assert.Equal(0, parent.Exit());
        }
        // This process exits by itself after five seconds, so naming it as the parent must end the
        // helper while its stdin stays open.
        using var shortLived = Process.Start("sleep", "5");
        using (var parent = new Parent(Parent.Init(shortLived.Id))) {
            parent.Next("ended"); Assert.Equal(0, parent.Exit());
        }
    }

    [Fact]
    public void AWindowGivenToAnotherOwnerEndsTheCapture()
    {
        using var parent = new Parent(Parent.Init(Parent.Me));
        parent.Next("frame");
        // The window keeps its id and size, but its owner no longer matches the windowPid given at
        // init.
        parent.Window(Parent.Me + 1, 640, 480);
        parent.Fails("SOURCE_ENDED");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AMissingOrOversizedInitLineExitsWithCode2(bool oversized)
    {
        // Either a 4097-character line or no line at all reaches the helper before stdin closes,
        // and it must exit 2 without printing anything.
        using var parent = new Parent(oversized ? new string('x', 4097) : null);
        parent.CloseInput();
        Assert.Equal(2, parent.Exit()); Assert.Equal("", parent.Rest());
    }

    /// <summary>
    /// The first case gives a windowPid that differs from the window's owner, the second names pid
    /// 2147483647 as parent, and the third is not JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"hwnd\":\"100\",\"pid\":PID,\"windowPid\":1}", "SOURCE_CHANGED")]
    [InlineData("{\"hwnd\":\"100\",\"pid\":2147483647,\"windowPid\":PID}", "PARENT_UNAVAILABLE")]
    [InlineData("not json", "NATIVE_CAPTURE_FAILED")]
    public void BadInitGivesAnError(string init, string code)
    {
        using var parent = new Parent(init.Replace("PID", Parent.Me.ToString()));
        // All three fail before the capture item is made, at stage INIT.
        Assert.Equal("INIT", parent.Fails(code).GetProperty("stage").GetString());
    }
}
