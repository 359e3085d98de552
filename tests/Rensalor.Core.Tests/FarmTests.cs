/*
 * Drives FarmGovernor with hand-built LoadSample series on a fixed clock, checking each decision's
 * level, wanted count, reason, priority and next step-up time, and checks how FrameRate counts
 * frames per minute. Every sample time is T0 plus a multiple of Step, which is
 * FarmThresholds.Default.StepUpAfter, so a change to that default moves every expected time with
 * it. The governor keeps its level from one Next call to the next, so each test builds its own
 * governor and feeds it samples in time order.
 */
using Rensalor.Core.Farm;

namespace Rensalor.Core.Tests;

public class FarmTests
{
    /// <summary>
    /// A fixed instant, so that expected times such as StepUpAt can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Step = FarmThresholds.Default.StepUpAfter;

    /// <summary>
    /// A sample with no GPU or CPU use; idle and app feed the OnlyWhenIdle and capture-app cases.
    /// </summary>
    private static LoadSample Free(TimeSpan at, TimeSpan? idle = null, string? app = null) =>
        new(T0 + at, UserGpu: 0, UserCpu: 0, InputIdle: idle, CaptureApp: app);

    [Fact]
    public void StepsUpOneLevelPerWindowToTheClampedMaxAndDropsToOneUnderHeavyUse()
    {
        var governor = new FarmGovernor();
        var settings = new FarmSettings(MaxAgents: 8);
        // The first free sample starts at level 1, though 3 agents are wanted even with MaxAgents
        // 8, and the next step-up is one window on, at T0 + Step.
        var first = governor.Next(Free(TimeSpan.Zero), settings);
        Assert.Equal((1, 3, "free", FarmPriority.BelowNormal, T0 + Step),
            (first.Level, first.Wanted, first.Reason, first.Priority, first.StepUpAt));
        // One second short of the window keeps level 1. At exactly T0 + Step the level goes to 2,
        // and at 2·Step it reaches 3, where StepUpAt turns null. Samples after that stay at 3.
        Assert.Equal(1, governor.Next(Free(Step - TimeSpan.FromSeconds(1)), settings).Level);
        Assert.Equal(2, governor.Next(Free(Step), settings).Level);
        var top = governor.Next(Free(2 * Step), settings);
        Assert.Equal((3, (DateTimeOffset?)null), (top.Level, top.StepUpAt));
        Assert.Equal(3, governor.Next(Free(5 * Step), settings).Level);

        // Heavy GPU use drops straight to one agent at Idle priority from level 3.
        var heavy = governor.Next(new LoadSample(T0 + 6 * Step, UserGpu: 80, UserCpu: 0), settings);
        Assert.Equal((1, "heavy use", FarmPriority.Idle), (heavy.Level, heavy.Reason, heavy.Priority));
        // Low free VRAM is heavy too.
        Assert.Equal("heavy use", governor.Next(new LoadSample(T0 + 6 * Step, 0, 0, VramFreeMB: 100), settings).Reason);
        // The last heavy sample was at 6·Step, so priority stays Idle one second short of a window
        // after it and is BelowNormal again at exactly 7·Step.
        Assert.Equal(FarmPriority.Idle, governor.Next(Free(7 * Step - TimeSpan.FromSeconds(1)), settings).Priority);
        Assert.Equal(FarmPriority.BelowNormal, governor.Next(Free(7 * Step), settings).Priority);
        // A MaxAgents of 0 while not paused still gives level 1.
        Assert.Equal(1, governor.Next(Free(20 * Step), new FarmSettings(MaxAgents: 0)).Level);
    }

    [Fact]
    public void PausedGivesLevelZeroAndResumesAtOne()
    {
        var governor = new FarmGovernor();
        var settings = new FarmSettings(MaxAgents: 3);
        governor.Next(Free(TimeSpan.Zero), settings);
        Assert.Equal(2, governor.Next(Free(Step), settings).Level);
        // Pausing at the same instant the level reached 2 gives level 0, a Paused decision and
        // Idle priority.
        var paused = governor.Next(Free(Step), settings with { Paused = true });
        Assert.Equal((0, true, "paused", FarmPriority.Idle), (paused.Level, paused.Paused, paused.Reason, paused.Priority));
        // After the pause the level restarts at 1 and the window restarts with it: resuming at
        // 2·Step puts the next step-up at 3·Step.
        var resumed = governor.Next(Free(2 * Step), settings);
        Assert.Equal((1, T0 + 3 * Step), (resumed.Level, resumed.StepUpAt));
    }

    [Fact]
    public void OnlyWhenIdleRunsOnlyOnceTheMachineIsAwayAndFree()
    {
        var settings = new FarmSettings(MaxAgents: 2, OnlyWhenIdle: true, IdleAfter: TimeSpan.FromMinutes(5));
        var away = TimeSpan.FromMinutes(5);
        // With OnlyWhenIdle and IdleAfter at 5 minutes, each of these samples counts as in use: no
        // idle time given, idle one second short of 5 minutes, a capture app running, or 30% GPU
        // while away.
        LoadSample[] inUse =
        [
            Free(TimeSpan.Zero),
            Free(TimeSpan.Zero, idle: away - TimeSpan.FromSeconds(1)),
            Free(TimeSpan.Zero, idle: away, app: "Recorder"),
            new(T0, UserGpu: 30, UserCpu: 0, InputIdle: away),
        ];
        foreach (var sample in inUse)
        {
            // A new governor for each sample, so no level carries over from the one before.
            var decision = new FarmGovernor().Next(sample, settings);
            Assert.Equal((0, "in use"), (decision.Level, decision.Reason));
        }
        // With MaxAgents 1, light use also wants one agent, and it still counts as in use.
        Assert.Equal("in use", new FarmGovernor().Next(inUse[3], settings with { MaxAgents = 1 }).Reason);
        // Away for exactly IdleAfter with nothing running is enough to start one agent.
        Assert.Equal(1, new FarmGovernor().Next(Free(TimeSpan.Zero, idle: away), settings).Level);
    }

    [Fact]
    public void CaptureAppHoldsTheLevelAtTheFloor()
    {
        var governor = new FarmGovernor();
        var settings = new FarmSettings(MaxAgents: 3);
        // With a capture app running, Wanted stays at 2 of MaxAgents 3 across five windows, and
        // the level ends at 2.
        for (var step = 0; step <= 4; step++)
        {
            var decision = governor.Next(Free(step * Step, app: "Recorder"), settings);
            Assert.Equal((2, "app Recorder"), (decision.Wanted, decision.Reason));
        }
        Assert.Equal(2, governor.Level);
    }

    [Fact]
    public void FrameRateCountsFramesPerMinuteOverItsWindow()
    {
        var rate = new FrameRate();
        // Nothing added gives 0.
        Assert.Equal(0, rate.PerMinute(T0));
        // Zero frames neither count nor start the clock.
        rate.Add(T0, 0);
        // 120 frames at 1 minute. At 1:20 the rate is 120, so the first minute counts as a whole
        // minute. At 5 minutes it is 30, which is 120 over the 4 minutes since the first counted
        // frame. At 11 minutes it is 12, which is 120 over 10 minutes. One second later the frames
        // have left the window and the rate is 0.
        rate.Add(T0 + TimeSpan.FromMinutes(1), 120);
        Assert.Equal(120, rate.PerMinute(T0 + TimeSpan.FromMinutes(1) + TimeSpan.FromSeconds(20)));
        Assert.Equal(30, rate.PerMinute(T0 + TimeSpan.FromMinutes(5)));
        Assert.Equal(12, rate.PerMinute(T0 + TimeSpan.FromMinutes(11)));
        Assert.Equal(0, rate.PerMinute(T0 + TimeSpan.FromMinutes(11) + TimeSpan.FromSeconds(1)));
    }
}
