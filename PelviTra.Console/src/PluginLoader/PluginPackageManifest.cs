/*
 * Reads tw.manifest.json from a plugin directory, deserializes it using web JSON defaults, and
 * checks it before the entry assembly is loaded. The checks cover schema version, plugin id, the
 * entry DLL name and its presence, the SDK major version, the minimum console version and the
 * requested capabilities. The first failed check throws; otherwise the manifest comes back with
 * duplicate capabilities removed.
 */
using System.Reflection;
using System.Text.Json;
using AlveVio.SDK;

namespace PelviTra.Console.PluginLoader;

/// <summary>
/// Describes a robot package and the SDK it was built against. This is the contract checked
/// before an assembly is loaded as a robot.
/// </summary>
internal sealed record PluginPackageManifest(
    int SchemaVersion,
    string PluginId,
    string DisplayName,
    string Version,
    string EntryAssembly,
    string SdkVersion,
    string MinimumConsoleVersion,
    IReadOnlyList<string> Capabilities);

internal static class PluginPackageValidator
{
    /// <summary>
    /// Names are matched regardless of case.
    /// </summary>
    private static readonly HashSet<string> SupportedCapabilities = new(StringComparer.OrdinalIgnoreCase)
    {
        "market-data.read",
        "account-realtime.read",
        "orders.write",
        "symbol-lists.write",
        "user-context.read",
        "schedule"
    };

    public static PluginPackageManifest Validate(string pluginDirectory)
    {
        var manifestPath = Path.Combine(pluginDirectory, "tw.manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("TW paketi tw.manifest.json içermelidir.", manifestPath);
        }

        var json = File.ReadAllText(manifestPath);
        // A JSON literal null is turned into InvalidDataException; malformed JSON throws from
        // Deserialize itself.
        var manifest = JsonSerializer.Deserialize<PluginPackageManifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidDataException("tw.manifest.json geçersiz.");

        // Only an exact schema version match is accepted.
        if (manifest.SchemaVersion != SdkInfo.PluginManifestSchemaVersion)
        {
            throw new InvalidDataException($"Desteklenmeyen TW manifest şeması: {manifest.SchemaVersion}");
        }
        if (string.IsNullOrWhiteSpace(manifest.PluginId) || manifest.PluginId.Length > 120)
        {
            throw new InvalidDataException("TW manifest pluginId alanı geçersiz.");
        }
        // Comparing with Path.GetFileName rejects any directory part: "sub/TW.dll" becomes
        // "TW.dll", which does not match, so the manifest fails.
        if (Path.GetFileName(manifest.EntryAssembly) != manifest.EntryAssembly ||
            !manifest.EntryAssembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("TW manifest entryAssembly yalnızca paket içindeki bir DLL adı olabilir.");
        }

        var entryAssemblyPath = Path.Combine(pluginDirectory, manifest.EntryAssembly);
        if (!File.Exists(entryAssemblyPath))
        {
            throw new FileNotFoundException("TW entry assembly bulunamadı.", entryAssemblyPath);
        }

        // Version.TryParse needs at least major.minor, so "3" alone is rejected.
        if (!Version.TryParse(manifest.SdkVersion, out var packageSdkVersion))
        {
            throw new InvalidDataException("TW paketi geçersiz SDK sürümü bildiriyor: " + manifest.SdkVersion);
        }
        // Only the major version matters: with a console SDK of 3.x, the package value 2.5 gets
        // the rebuild message, 4.0 gets the update message below, and 3.9 passes.
        if (packageSdkVersion.Major < SdkInfo.Version.Major)
        {
            throw new InvalidDataException(
                $"Bu robot paketi eski PelviTra SDK {manifest.SdkVersion} ile derlenmiş. " +
                $"AlveVio SDK {SdkInfo.Version.Major}.x ile yeniden derleyin: TW.csproj içinde paketi " +
                $"'AlveVio.SDK' {SdkInfo.Version} yapın, kodda 'using PelviTra.SDK' satırlarını " +
                "'using AlveVio.SDK' olarak değiştirin ve tw.manifest.json'da sdkVersion/minimumConsoleVersion " +
                $"değerlerini {SdkInfo.Version} yapın.");
        }
        if (packageSdkVersion.Major != SdkInfo.Version.Major)
        {
            throw new InvalidDataException($"TW paketi bu Console'dan daha yeni bir SDK ({manifest.SdkVersion}) istiyor; AlveVio Console'u güncelleyin.");
        }

        if (!Version.TryParse(manifest.MinimumConsoleVersion, out var minimumConsoleVersion))
        {
            throw new InvalidDataException("minimumConsoleVersion geçersiz.");
        }
        // A console assembly with no version is treated as 1.0.0.
        var consoleVersion = typeof(Program).Assembly.GetName().Version ?? new Version(1, 0, 0);
        // Version comparison is field by field: a minimum of 1.2.0 rejects a running 1.1.5.
        if (consoleVersion < minimumConsoleVersion)
        {
            throw new InvalidDataException($"TW paketi Console {minimumConsoleVersion}+ gerektiriyor; çalışan sürüm {consoleVersion}.");
        }

        // A manifest without a capabilities field asks for none. Unknown capabilities are listed
        // once each, regardless of case, so the error names every one together instead of failing
        // on the first.
        var capabilities = manifest.Capabilities ?? [];
        var unsupported = capabilities
            .Where(capability => !SupportedCapabilities.Contains(capability))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unsupported.Length > 0)
        {
            throw new InvalidDataException("Desteklenmeyen TW capability: " + string.Join(", ", unsupported));
        }

        // Returns a copy in which the first spelling of each capability is kept and later case
        // variants are dropped.
        return manifest with { Capabilities = capabilities.Distinct(StringComparer.OrdinalIgnoreCase).ToArray() };
    }
}
