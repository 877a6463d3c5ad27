/*
 * Runs callbacks from a one-second polling loop, either at a fixed interval or once a day at a
 * clock time in the market time zone. The schedule methods add jobs to a shared list under a lock.
 * Start launches one background loop that calls RunDueJobs on each tick of the injected
 * TimeProvider until the token is cancelled. RunDueJobs works on a copy of the list and stamps
 * each job's last run before invoking it.
 */
namespace PelviTra.Console.Scheduler;

public class JobSchedulerService
{
    /// <summary>
    /// The loop ticks once a second, so a shorter interval would still fire at most once per tick.
    /// </summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(1);
    private readonly List<ScheduledJob> _jobs = new();
    private readonly CancellationToken _cancellationToken;
    private readonly TimeProvider _timeProvider;
    private readonly TimeZoneInfo _marketTimeZone;
    private Task? _runTask;

    public JobSchedulerService(CancellationToken cancellationToken)
        : this(cancellationToken, TimeProvider.System, ResolveMarketTimeZone()) { }

    public JobSchedulerService(CancellationToken cancellationToken, TimeProvider timeProvider, TimeZoneInfo marketTimeZone)
    {
        _cancellationToken = cancellationToken;
        _timeProvider = timeProvider;
        _marketTimeZone = marketTimeZone;
    }

    public TimeZoneInfo MarketTimeZone => _marketTimeZone;

    public void ScheduleEvery(TimeSpan interval, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (interval < MinimumInterval)
            throw new ArgumentOutOfRangeException(nameof(interval), $"Tekrarlama aralığı en az {MinimumInterval.TotalSeconds:F0} saniye olmalıdır.");

        lock (_jobs)
        {
            _jobs.Add(new ScheduledJob
            {
                Type = JobType.Interval,
                Interval = interval,
                Callback = callback
            });
        }
    }

    public void ScheduleDaily(string timeOfDay, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (!TryParseTimeOfDay(timeOfDay, out var time))
            throw new ArgumentException($"Invalid time format: '{timeOfDay}'. Use HH:mm (e.g. '09:00').");

        // If today's time has already passed in market time, the job is marked as run today and
        // first fires tomorrow; e.g. scheduling '09:00' at 10:15 sets today's date, while at 08:30
        // it stays null and the job fires at 09:00.
        var marketNow = TimeZoneInfo.ConvertTime(_timeProvider.GetUtcNow(), _marketTimeZone).DateTime;
        lock (_jobs)
        {
            _jobs.Add(new ScheduledJob
            {
                Type = JobType.Daily,
                DailyTime = time,
                Callback = callback,
                LastDailyRunMarketDate = marketNow >= marketNow.Date.Add(time) ? marketNow.Date : null
            });
        }
    }

    public void Start()
    {
        // Only the first call starts the loop; if the token is already cancelled, Task.Run does
        // not start RunAsync.
        if (_runTask is null)
            _runTask = Task.Run(RunAsync, _cancellationToken);
    }

    internal void RunDueJobs()
    {
        var nowUtc = _timeProvider.GetUtcNow();
        var nowMarket = TimeZoneInfo.ConvertTime(nowUtc, _marketTimeZone).DateTime;
        List<ScheduledJob> jobs;
        // Copying under the lock lets callbacks add jobs without changing the list being
        // enumerated; such jobs are picked up on the next tick.
        lock (_jobs)
            jobs = [.. _jobs];

        foreach (var job in jobs)
        {
            if (_cancellationToken.IsCancellationRequested) return;
            try
            {
                if (job.Type == JobType.Interval)
                {
                    // A job that has never run fires on the first tick. The stamp is set before
                    // the callback, so a throwing callback is not retried on every tick; e.g. with
                    // a 5-second interval and a run at 12:00:00, the next run is on the first tick
                    // at or after 12:00:05.
                    if (!job.LastRunUtc.HasValue || (nowUtc - job.LastRunUtc.Value) >= job.Interval)
                    {
                        job.LastRunUtc = nowUtc;
                        job.Callback();
                    }
                }
                else if (job.Type == JobType.Daily)
                {
                    var today = nowMarket.Date;
                    var scheduledAt = today.Add(job.DailyTime);
                    // Fires at most once per market date, on the first tick at or after the time
                    // of day.
                    if (nowMarket >= scheduledAt && (!job.LastDailyRunMarketDate.HasValue || job.LastDailyRunMarketDate.Value < today))
                    {
                        job.LastDailyRunMarketDate = today;
                        job.Callback();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are printed and swallowed so one failing job stops neither the others nor
                // the loop.
                System.Console.WriteLine($"[Scheduler] Job error: {ex.Message}");
            }
        }
    }

    private async Task RunAsync()
    {
        while (!_cancellationToken.IsCancellationRequested)
        {
            try
            {
                RunDueJobs();
                // The delay starts after the jobs finish, so ticks are one second plus the
                // callbacks' running time apart.
                await Task.Delay(TimeSpan.FromSeconds(1), _timeProvider, _cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private enum JobType { Interval, Daily }

    private class ScheduledJob
    {
        public JobType Type { get; set; }
        public TimeSpan Interval { get; set; }
        public TimeSpan DailyTime { get; set; }
        public Action Callback { get; set; } = null!;
        public DateTimeOffset? LastRunUtc { get; set; }
        public DateTime? LastDailyRunMarketDate { get; set; }
    }

    internal static bool TryParseTimeOfDay(string? value, out TimeSpan time)
    {
        time = default;
        // Accepts forms like '09:00', '9:00' and '09:00:00' after trimming; null or blank input
        // fails, as does anything outside one day.
        if (string.IsNullOrWhiteSpace(value)
            || !TimeSpan.TryParseExact(value.Trim(), ["hh\\:mm", "h\\:mm", "hh\\:mm\\:ss"], null, out var parsed)
            || parsed < TimeSpan.Zero || parsed >= TimeSpan.FromDays(1))
            return false;

        time = parsed;
        return true;
    }

    internal static TimeZoneInfo ResolveMarketTimeZone()
    {
        // Tries the IANA id first, then the Windows id, so lookup works on either kind of host; if
        // neither exists, it falls back to a fixed UTC+3 zone with no daylight saving.
        foreach (var id in new[] { "Europe/Istanbul", "Turkey Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        return TimeZoneInfo.CreateCustomTimeZone("AlveVio/Istanbul", TimeSpan.FromHours(3), "İstanbul", "İstanbul");
    }
}
