namespace Rensalor.Core.Farm;

/// <summary>
/// Pure policy: maps each <see cref="LoadSample"/> to how many agents to run. Drops to one
/// under heavy use and steps back up one at a time after a sustained quieter period.
/// </summary>
public sealed class FarmGovernor
{
    public const int MaxClaims = 3; // hard safety ceiling

    private readonly FarmThresholds limits;
    private int level;
    private DateTimeOffset? upSince;
    private DateTimeOffset? lastHeavy;

    public FarmGovernor(FarmThresholds? thresholds = null)
    {
        limits = thresholds ?? FarmThresholds.Default;
        // A new governor starts at one agent.
        level = 1;
    }

    /// <summary>The level the governor converged to.</summary>
    public int Level => level;

    public FarmDecision Next(LoadSample sample, FarmSettings settings)
    {
        // MaxAgents is clamped to 1..3, so 0 becomes 1 and 8 becomes 3.
        var max = Math.Clamp(settings.MaxAgents, 1, MaxClaims);
        var now = sample.At;
        var (wanted, reason, heavy) = Assess(sample, max);
        if (heavy)
        {
            lastHeavy = now;
        }

        // Priority stays Idle for a full StepUpAfter after the last heavy sample.
        var backOff = lastHeavy is { } last && now - last < limits.StepUpAfter; // recent heavy use
        var priority = backOff ? FarmPriority.Idle : FarmPriority.BelowNormal;

        // Paused wins over the other checks. With OnlyWhenIdle, agents run only while the machine
        // is away: input idle for Away, load fully free and no capture app.
        string? paused = settings.Paused ? "paused" : settings.OnlyWhenIdle && !IsAway(sample, settings, reason) ? "in use" : null;
        if (paused is not null)
        {
            level = 0;
            upSince = null;
            // The step-up timer is reset, so resuming starts again from one agent.
            return new FarmDecision(0, wanted, FarmPriority.Idle, paused, null);
        }
        if (level == 0)
        {
            // Coming back from a pause restarts at one agent with a fresh step-up window.
            level = 1;
            upSince = null;
        }

        // A lower MaxAgents takes effect at once, without waiting.
        level = Math.Min(level, max);
        if (upSince is { } since && now < since)
        {
            upSince = now; // clock moved backwards: don't freeze the step-up window forever
        }
        // Drops happen at once; rises go one step per StepUpAfter of wanting more.
        if (wanted < level)
        {
            level = wanted;
            upSince = null;
        }
        else if (wanted > level)
        {
            var start = upSince ??= now;
            if (now - start >= limits.StepUpAfter)
            {
                level++;
                // While still below wanted, the next window starts now. For example, level 1 with
                // wanted 3 reaches 2 after one window and 3 after a second.
                upSince = level < wanted ? now : null;
            }
        }
        else
        {
            upSince = null;
        }

        // The last field is when the next step up is due, or null when none is pending.
        return new FarmDecision(level, wanted, priority, reason, upSince?.Add(limits.StepUpAfter));
    }

    private (int Wanted, string Reason, bool Heavy) Assess(LoadSample sample, int max)
    {
        // Unknown readings count as idle.
        var gpu = double.IsNaN(sample.UserGpu) ? 0 : sample.UserGpu;
        var cpu = double.IsNaN(sample.UserCpu) ? 0 : sample.UserCpu;
        // One below max but never under one: max 3 gives 2, max 1 gives 1.
        var floor = Math.Max(1, max - 1);
        // A missing VRAM reading never counts as heavy.
        if (gpu >= limits.HeavyGpu || cpu >= limits.HeavyCpu
            || sample.VramFreeMB is { } freeMb && freeMb < limits.HeavyVramFreeMB)
        {
            return (1, "heavy use", true);
        }
        if (gpu >= limits.LightGpu || cpu >= limits.LightCpu)
        {
            return (floor, "light use", false);
        }
        var app = sample.CaptureApp;
        // A capture app holds the load at floor even when the machine is otherwise idle.
        return app is { Length: > 0 } ? (floor, $"app {app}", false) : (max, "free", false);
    }

    private static bool IsAway(LoadSample sample, FarmSettings settings, string reason)
    {
        // A missing InputIdle counts as not away.
        return sample.InputIdle is { } idle && idle >= settings.Away && reason == "free" && sample.CaptureApp is null;
    }
}
