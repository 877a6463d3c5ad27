namespace PelviTra.Console.Robots;

/// <summary>Per-robot run settings that RobotEngine hands to each RobotSupervisor.</summary>
public sealed class RobotRuntimeConfig
{
    public int MaxRobotCrashRetries { get; set; } = 5;
    public int CrashRetryDelaySeconds { get; set; } = 3;
    public int TickIntervalMilliseconds { get; set; } = 100;
}
