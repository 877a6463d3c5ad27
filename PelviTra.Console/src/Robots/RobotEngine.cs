using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Contracts.Realtime;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.Safety;
using PelviTra.Console.Scheduler;

namespace PelviTra.Console.Robots;

/// <summary>
/// Runs each loaded robot under its own <see cref="RobotSupervisor"/> and routes events to the
/// robots subscribed to them. A robot that hangs, keeps timing out or keeps crashing is disabled
/// by its supervisor; the others go on.
/// </summary>
internal sealed class RobotEngine : IAsyncDisposable
{
    private readonly List<(LoadedRobot Robot, RobotSupervisor Supervisor)> _units = [];
    private readonly RobotRegistry _registry = new();
    private readonly BarEngine _barEngine;
    private readonly JobSchedulerService _scheduler;
    private readonly IExecutionLogger _logger;
    private readonly SafetyPolicy _policy;
    private Timer? _watchdog;
    private volatile bool _stopped;

    public RobotEngine(IReadOnlyList<LoadedRobot> robots, BarEngine barEngine, JobSchedulerService scheduler,
        IExecutionLogger logger, RobotRuntimeConfig config, SafetyPolicy policy)
    {
        _barEngine = barEngine;
        _scheduler = scheduler;
        _logger = logger;
        _policy = policy;
        foreach (var robot in robots)
        {
            var supervisor = new RobotSupervisor(robot.Instance, robot.Name, logger,
                config.MaxRobotCrashRetries, config.CrashRetryDelaySeconds, config.TickIntervalMilliseconds,
                policy.MaxPerBarTime, policy.MaxConsecutiveTimeoutViolations,
                runTickLoop: robot.RunMode.HasFlag(RobotRunMode.ContinuousLoop))
            {
                RunMode = robot.RunMode
            };
            try
            {
                _registry.Register(supervisor);
                _units.Add((robot, supervisor));
            }
            catch (RoboConsoleException ex)
            {
                logger.LogError("Robots", $"{robot.Name} çalıştırılmadı: {ex.Message}");
            }
        }
        _barEngine.BarClosed += OnBarClosed;
    }

    /// <summary>The engine's robots, ordered by name.</summary>
    public IReadOnlyList<IRobot> Robots => _registry.List();

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _scheduler.Start();
        // Initialize is queued before the loop starts, so it runs before the robot's first tick.
        var initializations = _units.Select(u => RunOnQueue(u, "Initialize", u.Robot.Instance.Initialize)).ToArray();
        foreach (var (_, supervisor) in _units)
            await supervisor.StartAsync(cancellationToken).ConfigureAwait(false);
        if (_policy.EnableWatchdog)
        {
            var hangThreshold = _policy.MaxPerBarTime * Math.Max(1, _policy.MaxConsecutiveTimeoutViolations);
            _watchdog = new Timer(_ =>
            {
                foreach (var (_, supervisor) in _units) supervisor.CheckHang(hangThreshold);
            }, null, _policy.WatchdogInterval, _policy.WatchdogInterval);
        }
        await WaitAllAsync(initializations, _policy.MaxInitializationTime, "Initialize").ConfigureAwait(false);
    }

    public void DispatchTick(Tick tick)
    {
        foreach (var (robot, supervisor) in Running)
            if (robot.Subscriptions.HasTick(tick.Symbol))
                supervisor.EnqueueCallback("OnTick(Tick)", () => robot.Instance.OnTick(tick));
    }

    public void DispatchPortfolio(PortfolioUpdate portfolio)
    {
        foreach (var (robot, supervisor) in SubscribedToAccount(portfolio.BrokerageCode, portfolio.AccountNumber))
            supervisor.EnqueueCallback("OnPortfolio", () => robot.Instance.OnPortfolio(portfolio));
    }

    public void DispatchOrderChanges(OrderChangesUpdate update)
    {
        foreach (var (robot, supervisor) in SubscribedToAccount(update.BrokerageCode, update.AccountNumber))
            supervisor.EnqueueCallback("OnOrderChanges", () => robot.Instance.OnOrderChanges(update));
    }

    public void DispatchSchedule(LoadedRobot robot, string jobName)
    {
        foreach (var unit in Running)
            if (ReferenceEquals(unit.Robot, robot))
                unit.Supervisor.EnqueueSchedule(jobName);
    }

    /// <summary>
    /// Runs every robot's OnStop (within the policy's stop limit), then stops the loops. Each
    /// robot's loop ends right after its own OnStop, so nothing reaches that robot afterwards.
    /// </summary>
    public async Task StopAllAsync()
    {
        if (_stopped) return;
        _stopped = true;
        _watchdog?.Dispose();
        var stops = _units.Select(u => RunOnQueue(u, "OnStop", () =>
        {
            try { u.Robot.Instance.OnStop(); }
            finally { _ = u.Supervisor.StopAsync(); }
        })).ToArray();
        await WaitAllAsync(stops, _policy.MaxStopTime, "OnStop").ConfigureAwait(false);
        await Task.WhenAll(_units.Select(u => u.Supervisor.StopAsync())).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _barEngine.BarClosed -= OnBarClosed;
        await StopAllAsync().ConfigureAwait(false);
    }

    private void OnBarClosed(string symbol, BarPeriod period, Bar bar)
    {
        foreach (var (robot, supervisor) in Running)
            if (robot.Subscriptions.HasBar(symbol, period))
                supervisor.EnqueueBarClose(symbol, period, bar);
    }

    private IEnumerable<(LoadedRobot Robot, RobotSupervisor Supervisor)> SubscribedToAccount(string brokerageCode, string accountNumber)
    {
        if (!ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier(brokerageCode, out var brokerage)
            || !ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier(accountNumber, out var account))
            return [];
        return Running.Where(u => u.Robot.Subscriptions.HasAccount(brokerage, account));
    }

    /// <summary>
    /// The robots events go to: none once the engine is stopping, so events that still arrive
    /// (a schedule coming due, a last tick) are dropped here quietly instead of being reported as
    /// a full queue by a robot whose queue has closed.
    /// </summary>
    private IEnumerable<(LoadedRobot Robot, RobotSupervisor Supervisor)> Running => _stopped ? [] : _units;

    /// <summary>
    /// Queues a callback on the robot's own loop and completes when it has run; a robot that is
    /// disabled or whose queue is full completes at once.
    /// </summary>
    private static Task RunOnQueue((LoadedRobot Robot, RobotSupervisor Supervisor) unit, string name, Action callback)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!unit.Supervisor.EnqueueCallback(name, () =>
            {
                try { callback(); }
                finally { done.TrySetResult(); }
            }))
            done.TrySetResult();
        return done.Task;
    }

    private async Task WaitAllAsync(Task[] callbacks, TimeSpan limit, string callbackName)
    {
        try
        {
            await Task.WhenAll(callbacks).WaitAsync(limit).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Robots", $"{callbackName} {limit.TotalSeconds:F0} sn içinde bitmeyen robotlar beklenmeden devam ediliyor.");
        }
    }
}
