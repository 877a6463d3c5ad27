namespace PelviTra.Console.Robots;

/// <summary>
/// A console rule refused an operation; <see cref="Code"/> is the stable ROBO_* code.
/// Kept out of a namespace named System, which would hide the real System inside PelviTra.Console.
/// </summary>
public sealed class RoboConsoleException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
