namespace PelviTra.Console.Robots;

/// <summary>
/// Orchestrates one execution tick for a robot process.
/// </summary>
public interface IRobot
{
    /// <summary>
    /// Gets robot metadata for registry and documentation.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the robot version.
    /// </summary>
    string Version { get; }

    /// <summary>
    /// Gets a short description of what the robot does.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets the supported execution modes for this robot.
    /// </summary>
    RobotRunMode RunMode { get; }

    /// <summary>
    /// Gets the current state snapshot for this robot lifecycle.
    /// </summary>
    RobotLifecycleSnapshot GetLifecycleSnapshot();

    /// <summary>
    /// Starts the robot once all lifecycle dependencies are validated.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stops the robot gracefully.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Moves the robot into a failed state with an appended execution note.
    /// </summary>
    void MarkFailed(string note);

    /// <summary>
    /// Executes one robot loop iteration.
    /// </summary>
    Task RunAsync(CancellationToken cancellationToken);
}
