/*
 * Fetches up to count closed bars for one symbol and period by paging the history endpoint, and
 * returns them as one array, oldest first, with a partial flag. GetAsync builds each page's query
 * through HistoricalBarsQueryPolicy and passes along the cursor from the previous response. It
 * maps every DTO to a Bar. A 429 raises HistoricalBarsRateLimitedException with the wait time, and
 * any other failed status raises HttpRequestException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelviTra.Console.Observability;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Contracts.MarketData;

namespace PelviTra.Console.MarketData;

/// <summary>
/// Positional record, so equality compares Bars by list reference rather than contents, together
/// with IsPartial.
/// </summary>
internal sealed record HistoricalBarsPage(
    IReadOnlyList<Bar> Bars,
    bool IsPartial);

/// <summary>Geçmiş bar sunucusu 429 döndürdü; <see cref="RetryAfter"/> kadar bekleyip yeniden denenmeli.</summary>
internal sealed class HistoricalBarsRateLimitedException(TimeSpan retryAfter)
    : Exception($"Geçmiş bar sunucusu hız sınırına ulaştı; {retryAfter.TotalSeconds:F0} sn sonra yeniden denenecek.")
{
    public TimeSpan RetryAfter { get; } = retryAfter;
}

/// <summary>
/// Reads closed bars from the API's history endpoint with the contracts' canonical query
/// (symbol, interval, countBack, cursor). A page holds at most
/// <see cref="HistoricalBarsQueryPolicy.MaximumBarsPerResponse"/> bars, newest first across pages:
/// further pages continue through the server's opaque cursor.
/// </summary>
internal sealed class HistoricalBarsClient(HttpClient httpClient)
{
    internal const string Endpoint = "/api/v1/market-data/bars";

    public async Task<HistoricalBarsPage> GetAsync(string symbol, BarPeriod period, int count, CancellationToken ct = default)
    {
        var interval = SymbolPolicy.ToHubTimeframe(period);
        var pages = new List<IReadOnlyList<Bar>>();
        var received = 0;
        var isPartial = false;
        string? cursor = null;
        while (received < count)
        {
            // Asks only for what is still missing, capped per response: with count 1200 and a cap
            // of 500, the requests ask for 500, 500, then 200.
            var pageSize = Math.Min(count - received, HistoricalBarsQueryPolicy.MaximumBarsPerResponse);
            // A query the policy rejects throws before any request is sent, carrying the policy's
            // error text.
            if (!HistoricalBarsQueryPolicy.TryCreateCanonical(symbol, interval, null, null, null, null, null,
                    pageSize, null, cursor, includeOpenBar: false, out var query, out var error))
                throw new ArgumentException(error, nameof(symbol));

            var url = $"{Endpoint}?symbol={Uri.EscapeDataString(query!.Symbol)}&interval={Uri.EscapeDataString(query.Interval)}" +
                      $"&countBack={query.Limit}" + (query.Cursor is null ? "" : $"&cursor={Uri.EscapeDataString(query.Cursor)}");
            using var response = await httpClient.GetAsync(url, ct).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                var retryAfter = response.Headers.RetryAfter;
                // A delta header is used as is, an HTTP date becomes the time left until it, and a
                // missing header falls back to one second.
                throw new HistoricalBarsRateLimitedException(retryAfter?.Delta
                    ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null)
                    ?? TimeSpan.FromSeconds(1));
            }
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Geçmiş bar isteği başarısız (HTTP {(int)response.StatusCode}).", null, response.StatusCode);

            var body = await response.Content.ReadFromJsonAsync<HistoricalBarsResponse>(ct).ConfigureAwait(false)
                ?? throw new JsonException("Geçmiş bar yanıtı boş.");
            // One partial page marks the whole result partial.
            isPartial |= body.IsPartial;
            var bars = body.Bars.Select(b => new Bar
            {
                Symbol = query.Symbol,
                Period = period,
                OpenTime = b.OpenTimeUtc.UtcDateTime,
                CloseTime = b.OpenTimeUtc.UtcDateTime + SymbolPolicy.Duration(period),
                Open = b.Open,
                High = b.High,
                Low = b.Low,
                Close = b.Close,
                Volume = b.Volume,
                IsClosed = true
            }).ToArray();
            pages.Add(bars);
            // Counts bars actually returned, so a short page leads to another request for the rest
            // while a cursor remains.
            received += bars.Length;
            // An empty page or a missing cursor ends paging, so the result can hold fewer than
            // count bars.
            if (bars.Length == 0 || string.IsNullOrEmpty(body.NextCursor)) break;
            cursor = body.NextCursor;
        }

        // Each later page is older, and each page is oldest first.
        pages.Reverse();
        return new HistoricalBarsPage(pages.SelectMany(p => p).ToArray(), isPartial);
    }

    private sealed record HistoricalBarsResponse(IReadOnlyList<HistoricalBarDto> Bars, string? NextCursor, bool IsPartial);
    private sealed record HistoricalBarDto(DateTimeOffset OpenTimeUtc, decimal Open, decimal High, decimal Low, decimal Close, long Volume);
}
