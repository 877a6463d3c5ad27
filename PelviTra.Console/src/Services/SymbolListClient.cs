/*
 * Creates, updates and deletes saved symbol lists through a JSON REST endpoint on the given
 * HttpClient. Every response passes through ReadResponseAsync, which turns a non-success status or
 * an envelope with Success false into an exception. Create and update then check the returned list
 * and map it to the SDK's SymbolList, keeping only the symbol codes.
 */
using System.Net.Http.Json;
using AlveVio.SDK.Models;

namespace PelviTra.Console.Services;

internal sealed class SymbolListClient(HttpClient httpClient)
{
    /// <summary>
    /// A relative path, so the HttpClient needs a BaseAddress to resolve it.
    /// </summary>
    internal const string Endpoint = "/api/v1/symbol-lists";

    public async Task<SymbolList> CreateAsync(string name, IReadOnlyList<string> symbolCodes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(symbolCodes);
        // The body serializes with web defaults, as camelCase name and symbolCodes.
        using var response = await httpClient.PostAsJsonAsync(Endpoint, new ListChanges(name, symbolCodes), cancellationToken).ConfigureAwait(false);
        return await ReadListAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SymbolList> UpdateAsync(int id, string name, IReadOnlyList<string> symbolCodes, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PutAsJsonAsync(GetListPath(id), new ListChanges(name, symbolCodes), cancellationToken).ConfigureAwait(false);
        return await ReadListAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        using var response = await httpClient.DeleteAsync(GetListPath(id), cancellationToken).ConfigureAwait(false);
        // The data payload is ignored; only the HTTP status and the Success flag are checked.
        await ReadResponseAsync<object>(response, cancellationToken).ConfigureAwait(false);
    }

    private static string GetListPath(int id)
    {
        // Ids of zero or below throw before any request is sent.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(id);
        return $"{Endpoint}/{id}";
    }

    private static async Task<SymbolList> ReadListAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var list = (await ReadResponseAsync<ListResult>(response, cancellationToken).ConfigureAwait(false)).Data;
        // A reply missing its id, name or symbols array is rejected even when Success is true.
        if (list is null || list.Id <= 0 || string.IsNullOrWhiteSpace(list.Name) || list.Symbols is null)
            throw new InvalidOperationException("Hisse listesi ayrıntıları Console API yanıtında bulunamadı.");

        return new SymbolList(list.Id, list.Name, list.Symbols.Select(symbol => symbol.Code).ToArray());
    }

    private static async Task<ListEnvelope<T>> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Hisse listesi işlemi tamamlanamadı (HTTP {(int)response.StatusCode}).", null, response.StatusCode);

        var envelope = await response.Content.ReadFromJsonAsync<ListEnvelope<T>>(cancellationToken).ConfigureAwait(false);
        // A null body and Success false both throw; the server's Message is used when present,
        // else a default text.
        return envelope is null || !envelope.Success ? throw new InvalidOperationException(envelope?.Message ?? "Hisse listesi işlemi tamamlanamadı.") : envelope;
    }

    private sealed record ListChanges(string Name, IReadOnlyList<string> SymbolCodes);
    /// <summary>
    /// Expected reply: success, message and data; for lists, data holds id, name and symbols, each
    /// symbol carrying a code.
    /// </summary>
    private sealed record ListEnvelope<T>(bool Success, string Message, T? Data);
    private sealed record ListResult(int Id, string Name, List<ListSymbol> Symbols);
    private sealed record ListSymbol(string Code);
}
