namespace PelviTra.Console.Robots;

/// <summary>
/// Execution modes a robot can support.
/// </summary>
[Flags]
public enum RobotRunMode
{
    /// <summary>
    /// Values combine as bits, e.g. BarClose | Scheduled is 6.
    /// </summary>
    None = 0,
    ContinuousLoop = 1,
    BarClose = 2,
    Scheduled = 4
}
