namespace PelviTra.Console.Robots;

/// <summary>
/// Immutable lifecycle snapshot describing a robot's execution state and run history.
/// </summary>
public sealed record RobotLifecycleSnapshot(
    string RobotName,
    RobotState State,
    DateTimeOffset? LastRunAt,
    DateTimeOffset? NextRunAt,
    string? LastExecutionNote,
    RobotRunMode RunMode);
