/*
 * Exposes the SDK version and the plugin manifest schema version.
 */
namespace AlveVio.SDK;

public static class SdkInfo
{
    public const int PluginManifestSchemaVersion = 1;

    public static Version Version { get; } = new(2, 2, 0);
}
