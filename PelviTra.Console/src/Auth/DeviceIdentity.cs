using System.Security.Cryptography;
using System.Text.Json;
using PelviTra.Console.Storage;

namespace PelviTra.Console.Auth;

/// <summary>
/// This machine's identity: made once, then kept in the user's console folder. Its public key goes
/// with the lease request; the private key never leaves the file.
/// </summary>
internal sealed class DeviceIdentity
{
    private DeviceIdentity(string deviceId, string publicKey)
    {
        DeviceId = deviceId;
        PublicKey = publicKey;
    }

    public string DeviceId { get; }

    /// <summary>Base64 SubjectPublicKeyInfo of the device's P-256 key.</summary>
    public string PublicKey { get; }

    public static DeviceIdentity LoadOrCreate(string? path = null)
    {
        path ??= ConsolePaths.PathOf("device.json");
        using var key = ECDsa.Create();
        string deviceId;
        if (File.Exists(path))
        {
            var stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path), JsonSerializerOptions.Web)
                ?? throw new InvalidDataException("Cihaz kimliği dosyası okunamadı: " + path);
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKey), out _);
            deviceId = stored.DeviceId;
        }
        else
        {
            key.GenerateKey(ECCurve.NamedCurves.nistP256);
            deviceId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(
                new StoredIdentity(deviceId, Convert.ToBase64String(key.ExportPkcs8PrivateKey())), JsonSerializerOptions.Web));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return new DeviceIdentity(deviceId, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    private sealed record StoredIdentity(string DeviceId, string PrivateKey);
}
