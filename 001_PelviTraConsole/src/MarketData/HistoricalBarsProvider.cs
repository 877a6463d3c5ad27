using System.Net.Http.Json;
using System.Text.Json;
using PelviTra.Console.Observability;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace PelviTra.Console.MarketData;

/// <summary>
/// Positional record, so equality compares Bars by list reference rather than contents, together
/// with IsPartial.
/// </summary>
internal sealed record HistoricalBarsPage(
    IReadOnlyList<Bar> Bars,
    bool IsPartial);

/// <summary>Geçmiş bar sunucusu 429 döndürdü; <see cref="RetryAfter"/> kadar bekleyip yeniden denenmeli.</summary>
internal sealed class HistoricalBarsRateLimitedException : Exception
{
    public TimeSpan RetryAfter { get; }
}
