using System.Diagnostics;
using System.Text.Json;

namespace PelviTra.Tests.Support;

/// <summary>
/// A console install of its own in a temporary folder: the console's files from the test output,
/// a settings file pointing at the test's backend, and the robot packages the test picks.
/// </summary>
public sealed class ConsoleInstall : IDisposable
{
    public ConsoleInstall(string apiBaseUrl, params string[] robots)
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("pelvitra-console-").FullName;
        var source = AppContext.BaseDirectory;
        foreach (var file in System.IO.Directory.GetFiles(source))
        {
            var name = Path.GetFileName(file);
            if (name.StartsWith("PelviTra.Console", StringComparison.Ordinal) || name is "AlveVio.SDK.dll" or "PelviTra.Contracts.dll"
                || (name.StartsWith("Microsoft.", StringComparison.Ordinal) && !name.Contains("TestPlatform") && !name.Contains("CodeCoverage")))
                File.Copy(file, Path.Combine(Directory, name));
        }
        File.WriteAllText(Path.Combine(Directory, "appsettings.json"),
            JsonSerializer.Serialize(new { apiBaseUrl, hubBaseUrl = apiBaseUrl, takeover = false, email = "" }));
        System.IO.Directory.CreateDirectory(PluginsDirectory);
        foreach (var robot in robots)
            foreach (var file in System.IO.Directory.GetFiles(Path.Combine(source, "TestRobots", robot)))
                File.Copy(file, Path.Combine(PluginsDirectory, Path.GetFileName(file)));
    }

    public string Directory { get; }

    public string PluginsDirectory => Path.Combine(Directory, "Plugins");

    public string Executable => Path.Combine(Directory, OperatingSystem.IsWindows() ? "PelviTra.Console.exe" : "PelviTra.Console");

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(Executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Directory
        };
        // The user's console folder (device identity, log fallback) stays inside the install.
        info.Environment["XDG_DATA_HOME"] = Path.Combine(Directory, "profile");
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
