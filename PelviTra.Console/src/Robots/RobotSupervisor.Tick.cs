namespace PelviTra.Console.Robots;

/// <summary>
/// The tick half of the supervisor, and the supervisor as the engine's per-robot unit
/// (<see cref="IRobot"/>) kept in its <see cref="RobotRegistry"/>.
/// </summary>
public partial class RobotSupervisor : IRobot
{
    private DateTimeOffset? _lastRunAt;
    private DateTimeOffset? _nextRunAt;
    private string? _lastExecutionNote;

    public string Version => _robot.GetType().Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public string Description => _robot.GetType().FullName ?? Name;

    public RobotRunMode RunMode { get; init; }

    /// <summary>
    /// Runs OnTick() guarded like every other callback and returns the next tick deadline. Crashes
    /// in a row are counted: each one delays the next tick by the retry delay, and one more than
    /// the allowed retries disables the robot.
    /// </summary>
    private DateTime RunTick(TimeSpan tickInterval)
    {
        _lastRunAt = DateTimeOffset.UtcNow;
        DateTime next;
        try
        {
            RunGuarded("OnTick", _robot.OnTick);
            _crashCount = 0;
            next = DateTime.UtcNow + tickInterval;
        }
        catch (Exception ex)
        {
            _crashCount++;
            _logger.LogError(Name, $"OnTick error ({_crashCount}/{_maxCrashRetries}): {ex.Message}", ex);
            if (_crashCount > _maxCrashRetries)
            {
                MarkFailed($"OnTick {_crashCount} kez üst üste hata verdi — devre dışı bırakıldı (host ve diğer robotlar etkilenmez).");
                return DateTime.MaxValue;
            }
            next = DateTime.UtcNow.AddSeconds(_retryDelaySeconds);
        }
        _nextRunAt = new DateTimeOffset(next, TimeSpan.Zero);
        return next;
    }

    public RobotLifecycleSnapshot GetLifecycleSnapshot()
        => new(Name, State, _lastRunAt, _nextRunAt, _lastExecutionNote, RunMode);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Start(cancellationToken);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => StopAsync().WaitAsync(cancellationToken);

    public void MarkFailed(string note)
    {
        _lastExecutionNote = note;
        _state = RobotState.Failed;
        _queue.Writer.TryComplete();
        _logger.LogError(Name, note);
    }

    /// <summary>One loop iteration from outside the loop: a tick, queued like any callback.</summary>
    Task IRobot.RunAsync(CancellationToken cancellationToken)
    {
        EnqueueCallback("OnTick", _robot.OnTick);
        return Task.CompletedTask;
    }
}
