namespace PelviTra.Console.Robots;

/// <summary>
/// Deterministic registry for executable robots.
/// </summary>
public interface IRobotRegistry
{
    /// <summary>
    /// Registers a robot implementation.
    /// </summary>
    /// <param name="robot">Robot to register.</param>
    void Register(IRobot robot);

    /// <summary>
    /// Resolves a robot by normalized name.
    /// </summary>
    /// <param name="name">Robot name.</param>
    /// <returns>Matching robot.</returns>
    IRobot Resolve(string name);

    /// <summary>
    /// Lists all registered robots in deterministic order.
    /// </summary>
    IReadOnlyList<IRobot> List();
}
