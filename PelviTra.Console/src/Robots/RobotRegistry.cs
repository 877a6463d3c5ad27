/*
 * Keeps robots in an in-memory list. Registration rejects blank or duplicate names, resolution
 * throws for unknown names, and listing returns a sorted copy, with every name comparison ignoring
 * case.
 */
namespace PelviTra.Console.Robots;

public sealed class RobotRegistry : IRobotRegistry
{
    private readonly List<IRobot> _robots = [];

    public void Register(IRobot robot)
    {
        ArgumentNullException.ThrowIfNull(robot);

        if (string.IsNullOrWhiteSpace(robot.Name))
        {
            throw new RoboConsoleException("ROBO_ROBOT_NAME_INVALID", "Robot name cannot be empty.");
        }

        // Because case is ignored, 'Alpha' and 'ALPHA' count as duplicates.
        if (_robots.Any(x => x.Name.Equals(robot.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new RoboConsoleException("ROBO_DUPLICATE_ROBOT_REGISTRATION", $"Robot '{robot.Name}' is already registered.");
        }

        _robots.Add(robot);
    }

    public IRobot Resolve(string name)
    {
        // A null name matches no robot and takes the unknown-robot path.
        var robot = _robots.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new RoboConsoleException("ROBO_UNKNOWN_ROBOT", $"Robot '{name}' is not registered.");

        return robot;
    }

    public IReadOnlyList<IRobot> List()
    {
        // ToArray takes a snapshot, so robots registered later never appear in a list that was
        // already returned.
        return _robots
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
