using System.Text.Json;

namespace PelviTra.Console.Hosting;

/// <summary>
/// appsettings.json beside the executable: where the backend is (no address is written in code),
/// the takeover choice and, optionally, the e-mail to sign in with.
/// </summary>
internal sealed record ConsoleSettings(string ApiBaseUrl, string HubBaseUrl, bool Takeover = false, string? Email = null)
{
    public const string FileName = "appsettings.json";

    public static ConsoleSettings Load(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, FileName);
        var settings = JsonSerializer.Deserialize<ConsoleSettings>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException(path + " okunamadı.");
        if (!Uri.IsWellFormedUriString(settings.ApiBaseUrl, UriKind.Absolute) || !Uri.IsWellFormedUriString(settings.HubBaseUrl, UriKind.Absolute))
            throw new InvalidDataException(path + ": apiBaseUrl ve hubBaseUrl tam adres olmalıdır.");
        return settings;
    }
}
