/*
 * Holds the limits and switches for running code under guard: time budgets for the whole run, each
 * bar, start-up and stop, a memory ceiling, watchdog timing with a count of consecutive timeout
 * violations, and lists of forbidden namespaces and type names. Two static presets build
 * ready-made instances, one with the checks off and longer time budgets, one with them on.
 */
namespace PelviTra.Console.Safety;

public class SafetyPolicy
{
    public TimeSpan MaxTotalExecutionTime { get; set; } = TimeSpan.FromMinutes(30);
    public TimeSpan MaxPerBarTime { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan MaxInitializationTime { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan MaxStopTime { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 256 * 1024 * 1024 is 268,435,456 bytes (256 MiB); the product is computed as int, which it
    /// fits, then widened to long.
    /// </summary>
    public long MaxMemoryBytes { get; set; } = 256 * 1024 * 1024;
    public TimeSpan WatchdogInterval { get; set; } = TimeSpan.FromSeconds(1);
    public int MaxConsecutiveTimeoutViolations { get; set; } = 3;

    public bool EnableWatchdog { get; set; } = true;
    public bool EnableMemoryMonitoring { get; set; } = true;
    public bool EnableAssemblyValidation { get; set; } = true;

    public List<string> ForbiddenNamespaces { get; set; } = new()
    {
        "System.Diagnostics.Process",
        "System.Runtime.InteropServices",
        "System.Runtime.Loader",
        "System.Reflection.Emit",
        "System.Security",
        "System.Threading.Thread"
    };

    public List<string> ForbiddenTypes { get; set; } = new()
    {
        "System.Reflection.Assembly",
        "System.Reflection.Emit.AssemblyBuilder",
        "System.AppDomain",
        "System.Environment",
        "System.Runtime.Loader.AssemblyLoadContext"
    };

    /// <summary>
    /// Each read builds a new instance, so changing a preset's properties never affects later
    /// reads; settings not named here, such as the memory ceiling and the forbidden lists, keep the
    /// defaults above.
    /// </summary>
    public static SafetyPolicy Development => new()
    {
        EnableWatchdog = false,
        EnableMemoryMonitoring = false,
        EnableAssemblyValidation = false,
        MaxTotalExecutionTime = TimeSpan.FromHours(1),
        MaxPerBarTime = TimeSpan.FromMinutes(1)
    };

    public static SafetyPolicy Production => new()
    {
        EnableWatchdog = true,
        EnableMemoryMonitoring = true,
        EnableAssemblyValidation = true,
        MaxTotalExecutionTime = TimeSpan.FromMinutes(30),
        MaxPerBarTime = TimeSpan.FromSeconds(5),
        MaxMemoryBytes = 256 * 1024 * 1024,
        MaxConsecutiveTimeoutViolations = 3
    };
}
