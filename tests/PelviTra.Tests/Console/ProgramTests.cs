/*
 * Starts the built console as a separate process against a StandIn server and checks its output
 * lines, exit code and log file. Collect gathers stdout and stderr lines into a concurrent queue
 * from the process's event callbacks. WaitForAsync polls that queue for a text for up to 30
 * seconds and fails with everything collected so far.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using PelviTra.Tests.Support;

namespace PelviTra.Tests.Console;

/// <summary>The real executable, started as a user starts it, against the stand-in backend.</summary>
public class ProgramTests
{
    /// <summary>
    /// A development run must log the cancelled dev-mode order and an OnTick. On SIGINT it must
    /// exit with 0 after OnStop and the metrics summary, and the day's log file must hold each
    /// lifecycle call.
    /// </summary>
    [Fact]
    public async Task Development_run_loads_the_example_robot_serves_it_and_stops_on_Ctrl_C()
    {
        await using var backend = await StandIn.StartAsync();
        using var install = new ConsoleInstall(backend.BaseUrl, "TW");
        using var console = install.Start("--development");
        var output = Collect(console);

        await WaitForAsync(output, "TW order: Cancelled dev_mode");
        await WaitForAsync(output, "TW OnTick");
        Assert.Contains(output, l => l.Contains("✓ TW [ContinuousLoop]"));
        Assert.Contains(output, l => l.Contains("TW history: 10 bars"));

        // Ctrl+C: SIGINT to the console process.
        Assert.Equal(0, Kill(console.Id, 2));
        await console.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, console.ExitCode);
        Assert.Contains(output, l => l.EndsWith("TW OnStop"));
        Assert.Contains(output, l => l.Contains("METRICS SUMMARY"));
        Assert.Contains(output, l => l.Contains("rpc.sendOrder"));

        var log = File.ReadAllText(Path.Combine(install.Directory, "Logs", $"alvevio-{DateTime.Now:yyyy-MM-dd}.log"));
        foreach (var expected in new[] { "TW Initialize", "TW OnTick", "TW OnSchedule heartbeat", "TW OnStop" })
            Assert.Contains(expected, log);
    }

    /// <summary>
    /// Without --development the console reads two sign-in lines from standard input and is refused
    /// a lease with 403. It must exit with code 2 before loading TW.dll.
    /// </summary>
    [Fact]
    public async Task Production_start_stops_at_the_refused_lease()
    {
        await using var backend = await StandIn.StartAsync();
        using var install = new ConsoleInstall(backend.BaseUrl, "TW");
        using var console = install.Start();
        var output = Collect(console);
        await console.StandardInput.WriteAsync("demo@pelvitra.local\ndemo\n");
        await console.StandardInput.FlushAsync();

        await console.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        // The short pause lets the asynchronous readers deliver the last lines written before
        // exit.
        await Task.Delay(200);
        Assert.Equal(2, console.ExitCode);
        Assert.Contains(output, l => l.Contains("[License] Console çalışma hakkı alınamadı (403): Bu ortamda Console çalışma hakkı verilmez"));
        Assert.DoesNotContain(output, l => l.Contains("Yükleniyor: TW.dll"));
    }

    /// <summary>
    /// P/Invoke to libc kill, which sends a real signal; this ties the test to Unix-like systems.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);

    private static ConcurrentQueue<string> Collect(Process process)
    {
        var lines = new ConcurrentQueue<string>();
        // e.Data is null once a stream ends, so only real lines are queued.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lines.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return lines;
    }

    private static async Task WaitForAsync(ConcurrentQueue<string> output, string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!output.Any(l => l.Contains(text)))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"'{text}' gelmedi:\n{string.Join("\n", output)}");
            await Task.Delay(50);
        }
    }
}
