using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensalor.Core.Farm;

/// <summary>
/// Whether the farm may share, and which settings it follows.
/// </summary>
public sealed record FarmSettings(
    int MaxAgents = 1,
    bool OnlyWhenIdle = false,
    TimeSpan? IdleAfter = null,
    bool Paused = false)
{
    /// <summary>
    /// How long the machine must go without the user before it counts as
    /// idle: 10 minutes unless <see cref="IdleAfter"/> sets another time.
    /// </summary>
    public static readonly TimeSpan DefaultIdleAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long the machine must go without input before it counts as idle.
    /// <see cref="DefaultIdleAfter"/> unless <see cref="IdleAfter"/> sets another time.
    /// </summary>
    public TimeSpan Away => IdleAfter ?? DefaultIdleAfter;
}

/// <summary>
/// What to learn from one look at the machine: how much the user is taking,
/// and how much Rensalor's own work is taking.
/// </summary>
public readonly record struct LoadSample(
    DateTimeOffset At,
    double UserGpu,
    double UserCpu,
    int? VramFreeMB = null,
    TimeSpan? InputIdle = null,
    string? CaptureApp = null,
    double RenderGpu = 0)
{
    /// <summary>
    /// When this was read.
    /// </summary>
    public DateTimeOffset At { get; init; } = At;

    /// <summary>
    /// What the user is taking off the graphics adapter. The render work's share
    /// stands apart — see <see cref="RenderGpu"/>.
    /// </summary>
    public double UserGpu { get; init; } = UserGpu;

    /// <summary>
    /// What the user's processes are taking off the processor.
    /// </summary>
    public double UserCpu { get; init; } = UserCpu;

    /// <summary>
    /// How much graphics memory is still free, when known.
    /// </summary>
    public int? VramFreeMB { get; init; } = VramFreeMB;

    /// <summary>
    /// How long no mouse or keyboard has been used, when known.
    /// </summary>
    public TimeSpan? InputIdle { get; init; } = InputIdle;

    /// <summary>
    /// The application capturing the screen right now, if any. Null when
    /// nothing is.
    /// </summary>
    public string? CaptureApp { get; init; } = CaptureApp;

    /// <summary>
    /// What Rensalor's own render work is taking off the graphics adapter.
    /// </summary>
    public double RenderGpu { get; init; } = RenderGpu;
}

/// <summary>
/// When to share at all, by how much the user is using the machine.
/// </summary>
public sealed record FarmThresholds
{
    /// <summary>
    /// The thresholds a farm follows unless told otherwise.
    /// </summary>
    public static readonly FarmThresholds Default = new();

    /// <summary>
    /// GPU share below which the user's load counts as light.
    /// </summary>
    public double LightGpu { get; init; } = 20;

    /// <summary>
    /// CPU share below which the user's load counts as light.
    /// </summary>
    public double LightCpu { get; init; } = 25;

    /// <summary>
    /// GPU share at which the user's load counts as heavy.
    /// </summary>
    public double HeavyGpu { get; init; } = 50;

    /// <summary>
    /// CPU share at which the user's load counts as heavy.
    /// </summary>
    public double HeavyCpu { get; init; } = 50;

    /// <summary>
    /// Free graphics memory short of which the load counts as heavy.
    /// </summary>
    public int HeavyVramFreeMB { get; init; } = 2048;

    /// <summary>
    /// How long to stay on one level before stepping up to the next.
    /// </summary>
    public TimeSpan StepUpAfter { get; init; } = TimeSpan.FromMinutes(2);
}

/// <summary>
/// What the farm is doing at the moment. Level 0 runs no processes; any
/// other level shares with that many processes.
/// </summary>
public sealed record FarmDecision(
    int Level,
    int Wanted,
    FarmPriority Priority,
    string Reason,
    DateTimeOffset? StepUpAt)
{
    /// <summary>
    /// Whether this shares with no processes at all.
    /// </summary>
    public bool Paused => Level == 0;
}

/// <summary>
/// The frames Rensalor rendered, counted as a rate per minute over a sliding window.
/// </summary>
public sealed class FrameRate
{
    private readonly TimeSpan span;
    /// <summary>
    /// Oldest first. Pruning stops at the first mark still inside the window, so Add must be called
    /// in time order; an older mark queued behind a newer one stays until the newer one ages out.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, int Frames)> marks = [];
    /// <summary>
    /// Set by the first counted job and never cleared. Once a window has passed since then, the
    /// rate divides by the whole window, even after a quiet spell has emptied the queue.
    /// </summary>
    private DateTimeOffset? first;

    /// <summary>
    /// Defaults to the same 10 minutes as the idle time.
    /// </summary>
    public FrameRate(TimeSpan? window = null) =>
        span = window ?? FarmSettings.DefaultIdleAfter;

    /// <summary>
    /// Records one job's frames; a count of zero or less is ignored.
    /// </summary>
    public void Add(DateTimeOffset at, int frames)
    {
        // Empty jobs neither count nor start the clock in first.
        if (frames <= 0) return;
        first ??= at;
        marks.Enqueue((at, frames));
    }

    /// <summary>
    /// What's been counted over the last window, per minute — over the whole of
    /// it once there's enough behind it to be. Zero until there's anything to
    /// count.
    /// </summary>
    public double PerMinute(DateTimeOffset now)
    {
        // A mark exactly one window old is still counted; only older ones are dropped.
        while (marks.TryPeek(out var mark) && now - mark.At > span)
            marks.Dequeue();
        if (first is not { } since || marks.Count == 0) return 0;

        // A young window divides by the time so far, floored at one minute so early jobs don't
        // spike the rate. 120 frames 4 minutes after the first job gives 30 per minute, and 120
        // frames 20 seconds in gives 120. With a 10-minute window, anything past 10 minutes
        // divides by 10.
        var minutes = Math.Clamp((now - since).TotalMinutes, 1, span.TotalMinutes);
        return marks.Sum(mark => mark.Frames) / minutes;
    }
}

/// <summary>
/// How to measure what the user is taking right now, apart from the given
/// render processes.
/// </summary>
public interface ILoadReader
{
    /// <summary>
    /// The given processes are the farm's own render work, and their load must not count towards
    /// the user's figures.
    /// </summary>
    LoadSample Read(IReadOnlyCollection<int> renderProcessIds);
}

/// <summary>
/// Sets how urgently a render process is run.
/// </summary>
public interface IRenderPriority
{
    void Apply(int processId, FarmPriority priority);
}

/// <summary>
/// How urgently a render process is run: <see cref="BelowNormal"/> one step
/// below the user, <see cref="Idle"/> last of all.
/// </summary>
public enum FarmPriority { BelowNormal, Idle }
