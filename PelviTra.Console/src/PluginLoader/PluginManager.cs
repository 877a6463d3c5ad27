/*
 * Finds robot classes in plugin DLLs and creates one instance per DLL. LoadRobotsAsync chooses the
 * DLLs, either the entry assembly named by a tw.manifest.json or every DLL in the directory. For
 * each DLL, LoadRobotsFromAssembly checks the path against the plugin boundary and runs a security
 * scan. It then loads the DLL into its own PluginLoadContext, keeps the single top-level concrete
 * Robot subclass named TW, and builds a LoadedRobot with a run mode taken from the hooks that
 * class overrides. A failure in one DLL is reported through the logger, or the console if there is
 * none, and the other DLLs still load. Every load context is kept in a list until Dispose unloads
 * it.
 */
using System.Reflection;
using PelviTra.Console.Observability;
using PelviTra.Console.Robots;
using PelviTra.Console.Safety;
using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace PelviTra.Console.PluginLoader;

/// <summary>
/// Entry is set, and Error is null, only when exactly one valid TW class exists; NotRun is filled
/// in every case.
/// </summary>
internal sealed record EntryRobotSelection(
    Type? Entry,
    IReadOnlyList<string> NotRun,
    string? Error);

/// <summary>
/// Plugin manager for loading robots from DLLs
/// </summary>
public class PluginManager : IDisposable
{
    /// <summary>
    /// Compared with ordinal equality against the simple type name, so the namespace is ignored but
    /// case is not.
    /// </summary>
    public const string EntryRobotClassName = "TW";

    private readonly string _pluginDirectory;
    private readonly StrategySecurityValidator _validator;
    private readonly IExecutionLogger? _logger;
    /// <summary>
    /// A context is added before its assembly is loaded, so Dispose also unloads contexts whose
    /// load failed.
    /// </summary>
    private readonly List<PluginLoadContext> _loadContexts = [];
    private bool _disposed;

    public PluginManager(string pluginDirectory, SafetyPolicy? policy = null, IExecutionLogger? logger = null)
    {
        _pluginDirectory = pluginDirectory ?? throw new ArgumentNullException(nameof(pluginDirectory));
        _validator = new StrategySecurityValidator(policy ?? SafetyPolicy.Production);
        _logger = logger;
    }

    /// <summary>
    /// Load all robots from the plugin directory
    /// </summary>
    public Task<IReadOnlyList<LoadedRobot>> LoadRobotsAsync(CancellationToken cancellationToken = default)
    {
        var loadedRobots = new List<LoadedRobot>();

        // A missing directory is created and an empty list returned without any scan.
        if (!Directory.Exists(_pluginDirectory))
        {
            System.Console.WriteLine($"[Plugins] Plugins klasörü yok, oluşturuluyor: {_pluginDirectory}");
            Directory.CreateDirectory(_pluginDirectory);
            return Task.FromResult<IReadOnlyList<LoadedRobot>>(loadedRobots.AsReadOnly());
        }

        PluginBoundary.EnsureInside(_pluginDirectory, _pluginDirectory);
        string[] dllPaths;
        // Manifest validation runs outside the per-DLL try, so an invalid manifest throws out of
        // this method instead of being reported.
        if (File.Exists(Path.Combine(_pluginDirectory, "tw.manifest.json")))
        {
            var manifest = PluginPackageValidator.Validate(_pluginDirectory);
            dllPaths = [Path.Combine(_pluginDirectory, manifest.EntryAssembly)];
        }
        else
        {
            // Without a manifest, GetFiles returns only DLLs directly in the folder, not in
            // subfolders.
            dllPaths = [.. Directory.GetFiles(_pluginDirectory, "*.dll")];
        }

        if (dllPaths.Length == 0)
        {
            System.Console.WriteLine($"[Plugins] Plugins klasöründe DLL yok: {_pluginDirectory}");
            return Task.FromResult<IReadOnlyList<LoadedRobot>>(loadedRobots.AsReadOnly());
        }

        foreach (var dllPath in dllPaths)
        {
            // Cancellation is checked only before each DLL; a load that has already started runs
            // to the end.
            cancellationToken.ThrowIfCancellationRequested();

            // Robots from earlier DLLs are kept when a later DLL fails.
            try
            {
                var robots = LoadRobotsFromAssembly(dllPath);
                loadedRobots.AddRange(robots);
            }
            catch (Exception ex)
            {
                ReportError($"{Path.GetFileName(dllPath)} yüklenemedi: {ex.Message}");
            }
        }

        if (loadedRobots.Count > 0)
        {
            System.Console.WriteLine($"[Plugins] {loadedRobots.Count} robot yüklendi.");
        }

        return Task.FromResult<IReadOnlyList<LoadedRobot>>(loadedRobots.AsReadOnly());
    }

    /// <summary>
    /// Hangi robot çalıştırılacağını seç: yalnız tek <c>TW</c> sınıfı geçerli. Pakette TW robot sınıfı
    /// yoksa veya birden fazla TW sınıfı varsa <see cref="EntryRobotSelection.Entry"/> boş döner.
    /// Pakette başka robot sınıfları varsa <see cref="EntryRobotSelection.NotRun"/> bunları raporlar.
    /// </summary>
    internal static EntryRobotSelection SelectEntryRobot(IEnumerable<Type> robotTypes)
    {
        // Materialized once because the types are enumerated several times below.
        var candidates = robotTypes.ToList();
        var entries = candidates.Where(t => t.Name == EntryRobotClassName && !t.IsNested).ToList();
        // Nested types are named as Outer.Inner and duplicate names are merged, so two Helper
        // classes in different namespaces appear once; for the types TW, A.Helper and B.Helper the
        // result is Entry TW and NotRun ["Helper"].
        var notRun = candidates.Except(entries)
            .Select(t => t.IsNested && t.DeclaringType != null ? $"{t.DeclaringType.Name}.{t.Name}" : t.Name)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        if (entries.Count == 1)
        {
            return new EntryRobotSelection(entries[0], notRun, null);
        }

        if (entries.Count > 1)
        {
            return new EntryRobotSelection(
                null,
                notRun,
                "Pakette birden fazla TW sınıfı var (" + string.Join(", ", entries.Select(t => t.FullName)) +
                "). Tek bir TW sınıfı olmalı.");
        }

        // With no TW class, the message depends on NotRun: none at all asks for a TW class, while
        // other robot classes are listed by name.
        return new EntryRobotSelection(
            null,
            notRun,
            notRun.Length == 0
                ? "Pakette TW robot sınıfı yok. Robot kodu TW.cs dosyasındaki 'public class TW : Robot' sınıfına yazılır."
                : "Console yalnız TW sınıfını çalıştırır. Şu sınıfların kodunu TW.cs içindeki TW sınıfına taşıyın: " +
                  string.Join(", ", notRun));
    }

    private List<LoadedRobot> LoadRobotsFromAssembly(string dllPath)
    {
        var robots = new List<LoadedRobot>();
        var fileName = Path.GetFileName(dllPath);

        System.Console.WriteLine($"[Plugins] Yükleniyor: {fileName}");

        // Runs before the scan, so a path outside the plugin directory is never read or loaded.
        if (!PluginBoundary.IsInside(_pluginDirectory, dllPath, out var routeError))
        {
            ReportError($"{fileName} yüklenmedi: {routeError}");
            return robots;
        }

        var validation = _validator.ValidateFile(dllPath);
        // A blocked scan returns before any load context is created.
        if (validation.HasBlocked)
        {
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine($"  🚫 {fileName}: güvenlik taraması BAŞARISIZ — yüklenmedi.");
            System.Console.ResetColor();
            validation.PrintReport();
            return robots;
        }

        // Warnings are printed, but loading goes on.
        if (validation.HasWarnings)
        {
            validation.PrintReport();
        }

        var loadContext = new PluginLoadContext(dllPath, _pluginDirectory, _validator, ReportError);
        _loadContexts.Add(loadContext);

        var assembly = loadContext.LoadFromAssemblyPath(dllPath);

        var assemblyName = assembly.GetName().Name ?? Path.GetFileNameWithoutExtension(dllPath);
        Type[] types;
        try
        {
            // If some types fail to load, the ones that did load are kept and the null slots
            // dropped, so a robot class among the failed types is silently absent.
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(t => t is not null).Cast<Type>().ToArray();
        }

        var selection = SelectEntryRobot(types.Where(t =>
            t is not null &&
            !t.IsAbstract &&
            !t.IsInterface &&
            typeof(Robot).IsAssignableFrom(t)));

        if (selection.Entry is null)
        {
            ReportError($"{fileName}: {selection.Error}");
            return robots;
        }

        // Extra robot classes only cause a warning; the TW class still runs.
        if (selection.NotRun.Count > 0)
        {
            ReportWarning(
                $"Yalnız {EntryRobotClassName} sınıfı çalıştırılır; şu robot sınıfları çalıştırılmadı: " +
                string.Join(", ", selection.NotRun) +
                ". Kodlarını TW.cs içindeki TW sınıfına taşıyın.");
        }

        var robotType = selection.Entry;
        try
        {
            // CreateInstance needs a public parameterless constructor; an exception thrown inside
            // the constructor arrives wrapped in a TargetInvocationException.
            var instance = (Robot)Activator.CreateInstance(robotType)!;
            var runMode = DetectRunMode(robotType);

            var robot = new LoadedRobot(
                instance,
                robotType.FullName ?? robotType.Name,
                assemblyName,
                runMode);

            robots.Add(robot);
            System.Console.WriteLine($"  ✓ {robot.Name} [{runMode}]");
        }
        catch (Exception ex)
        {
            // Reports the inner exception's message for constructor failures, and falls back to
            // the outer message when there is no inner one.
            ReportError($"TW sınıfı başlatılamadı: {(ex is TargetInvocationException tie ? tie.InnerException?.Message : ex.Message) ?? ex.Message}");
        }

        return robots;
    }

    /// <summary>
    /// Errors go to the logger when one is set, otherwise to standard error.
    /// </summary>
    private void ReportError(string message)
    {
        if (_logger is not null)
        {
            _logger.LogError("Plugins", message);
            return;
        }

        System.Console.Error.WriteLine($"[Plugins] {message}");
    }

    /// <summary>
    /// Unlike ReportError, the fallback writes to standard output.
    /// </summary>
    private void ReportWarning(string message)
    {
        if (_logger is not null)
        {
            _logger.LogWarning("Plugins", message);
            return;
        }

        System.Console.WriteLine($"[Plugins] {message}");
    }

    /// <summary>
    /// The flags combine: overriding both hooks gives ContinuousLoop | BarClose, and overriding
    /// neither leaves None.
    /// </summary>
    private static RobotRunMode DetectRunMode(Type robotType)
    {
        var runMode = RobotRunMode.None;

        if (IsOverridden(robotType, nameof(Robot.OnTick)))
        {
            runMode |= RobotRunMode.ContinuousLoop;
        }

        if (IsOverridden(robotType, nameof(Robot.OnBarClose), typeof(string), typeof(BarPeriod), typeof(Bar)))
        {
            runMode |= RobotRunMode.BarClose;
        }

        return runMode;
    }

    /// <summary>
    /// DeclaredOnly limits the search to methods declared on this exact class, so an override
    /// inherited from an intermediate base class is not found.
    /// </summary>
    private static bool IsOverridden(Type type, string methodName, params Type[] parameterTypes)
    {
        var method = type.GetMethod(
            methodName,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly,
            parameterTypes);
        if (method is null)
        {
            return false;
        }

        // A method that overrides Robot's has a base definition declared on Robot; a method that
        // hides with new is its own base definition, so it does not count.
        return method.GetBaseDefinition().DeclaringType == typeof(Robot);
    }

    /// <summary>
    /// Runs only once; the context list is kept, but the flag stops a second pass.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (var loadContext in _loadContexts)
        {
            // An unload failure is ignored so that every remaining context still gets its Unload
            // call.
            try
            {
                loadContext.Unload();
            }
            catch
            {
            }
        }
    }
}
