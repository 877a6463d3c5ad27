using System.Net.Http;
using PelviTra.Console.MarketData;
using AlveVio.SDK.Enums;

namespace PelviTra.Console.Services;

internal sealed partial class RobotServices
{
    /// <summary>
    /// Loads the last <see cref="RingBackfillBars"/> closed bars of a pair into the bar engine.
    /// Transient failures are retried on <see cref="BarReconciliationRetryDelays"/>; a 429 waits
    /// its Retry-After, at most <see cref="MaxRateLimitWaitsPerReconciliation"/> times; a permanent
    /// status gives up at once.
    /// </summary>
    private async Task ReconcileBarsWithRetryAsync(string symbol, BarPeriod period)
    {
        var failures = 0;
        var rateLimitWaits = 0;
        while (true)
        {
            try
            {
                var page = await _history.GetAsync(symbol, period, RingBackfillBars).ConfigureAwait(false);
                if (page.IsPartial) ReportPartial(symbol, period);
                if (page.Bars.Count > 0) _barEngine.SeedHistoricalBars(symbol, period, page.Bars);
                return;
            }
            catch (HistoricalBarsRateLimitedException ex) when (rateLimitWaits < MaxRateLimitWaitsPerReconciliation)
            {
                rateLimitWaits++;
                await Task.Delay(ex.RetryAfter).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not HistoricalBarsRateLimitedException
                && !(ex is HttpRequestException http && IsPermanent(http.StatusCode))
                && failures < BarReconciliationRetryDelays.Length)
            {
                await Task.Delay(BarReconciliationRetryDelays[failures++]).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ReportHistoryProblem(symbol, period, ex);
                return;
            }
        }
    }
}
