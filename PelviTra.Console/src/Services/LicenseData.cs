/*
 * Loads the user's licence, plan and licence list with three sequential API calls and keeps them
 * as one immutable record.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AlveVio.SDK.Models;
using PelviTra.Console.Observability;

namespace PelviTra.Console.Services;

/// <summary>The user's licence, plan and licences, read once from the API when the lease is held.</summary>
internal sealed record LicenseData(UserLicense? License, UserPlanInfo? Plan, IReadOnlyList<UserLicenseInfo> Licenses)
{
    public static async Task<LicenseData> LoadAsync(HttpClient api, IExecutionLogger logger, CancellationToken cancellationToken)
    {
        try
        {
            // An HTTP or JSON error in any call makes all three null or empty, even ones already
            // read; cancellation and other exceptions propagate, and a null list body becomes
            // empty.
            return new LicenseData(
                await api.GetFromJsonAsync<UserLicense>("/api/v1/licenses/me", cancellationToken).ConfigureAwait(false),
                await api.GetFromJsonAsync<UserPlanInfo>("/api/v1/plans/me", cancellationToken).ConfigureAwait(false),
                await api.GetFromJsonAsync<List<UserLicenseInfo>>("/api/v1/licenses", cancellationToken).ConfigureAwait(false) ?? []);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            logger.LogWarning("License", "Lisans bilgileri alınamadı: " + ex.Message);
            return new LicenseData(null, null, []);
        }
    }
}
