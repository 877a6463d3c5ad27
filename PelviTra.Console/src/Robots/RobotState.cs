namespace PelviTra.Console.Robots;

/// <summary>
/// Lifecycle states of a robot.
/// </summary>
public enum RobotState
{
    /// <summary>
    /// Idle is zero, so a default-initialized state reads as Idle.
    /// </summary>
    Idle = 0,
    Running = 1,
    Stopped = 2,
    Failed = 3
}
