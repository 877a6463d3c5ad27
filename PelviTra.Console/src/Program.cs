using PelviTra.Console.Hosting;
using PelviTra.Console.Isolation;

namespace PelviTra.Console;

/// <summary>One executable, two roles: a worker run (--worker) hosts the robots; any other run is the parent.</summary>
internal static class Program
{
    public static Task<int> Main(string[] args)
        => WorkerProcess.IsWorker(args) ? WorkerProcess.RunAsync(args) : ConsoleHost.RunAsync(args);
}
