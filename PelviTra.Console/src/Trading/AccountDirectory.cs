/*
 * Reads the user's brokerage accounts from the API and maps only those with "own" ownership into
 * the shared account model.
 */
using System.Net.Http.Json;
using AlveVio.SDK.Models;

namespace PelviTra.Console.Trading;

/// <summary>The user's brokerage accounts from the API; accounts the user is only authorised on are left out.</summary>
internal sealed class AccountDirectory(HttpClient httpClient)
{
    internal const string Endpoint = "/api/v1/accounts";

    public async Task<IReadOnlyList<BrokerageAccount>> GetAsync(CancellationToken cancellationToken = default)
    {
        // A null body gives an empty list; HTTP errors from the call propagate to the caller.
        var accounts = await httpClient.GetFromJsonAsync<List<AccountEntry>>(Endpoint, cancellationToken).ConfigureAwait(false) ?? [];
        return accounts
            .Where(a => string.Equals(a.Ownership, "own", StringComparison.OrdinalIgnoreCase))
            .Select(a => new BrokerageAccount
            {
                IsDefault = a.IsDefault,
                AccountNumber = a.AccountNumber,
                Name = a.Name,
                BrokerageCode = a.BrokerageCode,
                BrokerageName = a.BrokerageName,
                SessionStatus = a.SessionStatus
            })
            .ToArray();
    }

    /// <summary>
    /// Mirrors the API entry to reach Ownership, which the returned model lacks; an entry whose
    /// ownership is missing or anything other than own, in any letter case, is dropped.
    /// </summary>
    private sealed record AccountEntry(
        bool IsDefault,
        string AccountNumber,
        string Name,
        string BrokerageCode,
        string BrokerageName,
        string SessionStatus,
        string Ownership);
}
