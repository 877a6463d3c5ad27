using System.Diagnostics;
using PelviTra.Console.Observability;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace PelviTra.Console.Robots
{
    /// <summary>
    /// Bir robotun asenkron olay kuyruğu ve sürekli çalışan döngüsü.
    ///
    /// Her robot kendi döngüsünde çalışır. Bir robotun sonsuz döngüsü ya da donması
    /// yalnızca kendi döngüsünü meşgul eder. Host'u veya diğer robotları
    /// <b>engelleyemez</b>. Bar kapanışı, zamanlayıcı olayları, robot callback'leri ve
    /// async continuation'lar bu bounded kuyruğa yazılır. Tek tüketici döngü olayları
    /// sırayla işler. Yalnız tick üretim modunda belirli aralıkla <c>RunTick</c> çalıştırır.
    ///
    /// Yazma beklemez: kuyruk doluyken olay atılır, ERROR olarak raporlanır ve
    /// <c>DroppedEvents</c> sayacına işlenir.
    ///
    /// <para><b>Zaman aşımı:</b> callback çalışma süresi <c>perCallbackTimeout</c> ile
    /// ölçülür. Ardışık <c>maxConsecutiveTimeouts</c> aşımdan sonra robot
    /// <see cref="RobotState.Failed"/> olur. Askıda kalan callback için
    /// <see cref="CheckHang"/> robotu devre dışı bırakır.</para>
    ///
    /// <para><b>Async marshalling:</b> <see cref="PostContinuation"/> robot async kodundaki
    /// continuation'ları (<c>await</c> sonrası) robotun kendi kuyruğuna yönlendirir.</para>
    /// </summary>
    public partial class RobotSupervisor
    {
        /// <summary>Robot olay kuyruğunun varsayılan kapasitesi.</summary>
        public const int DefaultQueueCapacity = 10_000;

        // İki tick arasında işlenen en fazla olay sayısı.
        private const int MaxEventsBetweenTicks = 256;

        private readonly AlveVio.SDK.Robot _robot;
        private readonly IExecutionLogger _logger;
        private readonly int _maxCrashRetries;
        private readonly int _retryDelaySeconds;
        private readonly int _tickIntervalMilliseconds;
        private readonly TimeSpan _perCallbackTimeout;
        private readonly int _maxConsecutiveTimeouts;
        private readonly bool _runTickLoop;
        private readonly System.Threading.Channels.Channel<RobotWorkItem> _queue;
        private readonly RobotSynchronizationContext _synchronizationContext;

        private Task? _loopTask;
        private CancellationTokenSource? _cts;
        private int _crashCount;
        private int _consecutiveTimeouts;
        // Çalışan callback'in başlangıç zamanı (UTC tick). 0, "çalışan callback yok"
        // anlamına gelir. CheckHang bu değeri okur.
        private long _callbackStartTicks;
        // Kuyruk doluyken atılan sinyaller (sessiz değil: ERROR log + sayaç).
        private long _droppedEvents;
        private long _lastDropLogTicks;
        // Atılan olay log'larının en sık yazılma aralığı.
        private static readonly TimeSpan DropLogInterval = TimeSpan.FromSeconds(10);

        private volatile RobotState _state;

        public string Name { get; }
        public RobotState State => _state;
        public int CrashCount => _crashCount;

        /// <summary>Kuyruk dolu olduğu için atılan toplam sinyal sayısı (0 normal; artıyorsa
        /// kuyruk kapasitesi/okuyucu yavaşlığı sorunludur).</summary>
        public long DroppedEvents => Interlocked.Read(in _droppedEvents);

        /// <summary>Kuyruktaki bekleyen iş sayısı.</summary>
        public int PendingEvents => _queue.Reader.Count;

        /// <param name="tickIntervalMilliseconds">Tick çağrı aralığı. 10 ile 60.000 ms
        /// arasına sıkıştırılır.</param>
        /// <param name="perCallbackTimeout">Tek bir callback'in en fazla bu kadar sürmesi
        /// beklenir (varsayılan 5 sn). Daha uzun süren callback ERROR olarak raporlanır.
        /// Callback kesilmez.</param>
        /// <param name="maxConsecutiveTimeouts">Bu kadar <i>ardışık</i> callback
        /// zaman aşımından sonra robot <see cref="RobotState.Failed"/> olur (devre
        /// dışı kalır; host/diğer robotlar etkilenmez).</param>
        public RobotSupervisor(AlveVio.SDK.Robot robot, string name, IExecutionLogger logger, int maxCrashRetries = 5, int retryDelaySeconds = 3, int tickIntervalMilliseconds = 100, TimeSpan? perCallbackTimeout = null, int maxConsecutiveTimeouts = 3, bool runTickLoop = true, int queueCapacity = DefaultQueueCapacity)
        {
            _robot = robot;
            Name = name;
            _logger = logger;
            _maxCrashRetries = maxCrashRetries;
            _retryDelaySeconds = retryDelaySeconds;
            // For example, 5 becomes 10 and 100,000 becomes 60,000.
            _tickIntervalMilliseconds = Math.Clamp(tickIntervalMilliseconds, 10, 60_000);
            _perCallbackTimeout = perCallbackTimeout ?? TimeSpan.FromSeconds(5);
            // Zero or negative becomes 1, so a single timeout disables the robot.
            _maxConsecutiveTimeouts = Math.Max(1, maxConsecutiveTimeouts);
            _runTickLoop = runTickLoop;
            // All writes use TryWrite, so FullMode.Wait never blocks a producer. A full queue
            // makes TryWrite return false, and the caller drops or reroutes the item. Capacity is
            // at least 16. Only RunAsync reads, but bar feeds, timers and continuations can write
            // from any thread.
            _queue = System.Threading.Channels.Channel.CreateBounded<RobotWorkItem>(new System.Threading.Channels.BoundedChannelOptions(Math.Max(16, queueCapacity))
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
            });
            _synchronizationContext = new RobotSynchronizationContext(this);
        }

        public void Start(CancellationToken hostToken)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
            // Start never revives a failed robot. The loop task still starts but exits at once
            // because the loop condition checks Failed.
            if (_state != RobotState.Failed)
            {
                _state = RobotState.Running;
            }
            // The token is taken now: a stop may take the source before the loop task runs.
            var token = _cts.Token;
            _loopTask = Task.Run(() => RunAsync(token));
        }

        public async Task StopAsync()
        {
            // The first stop takes the linked source and disposes it after the wait, which
            // releases its registration on the host token; a later stop finds none to cancel.
            var cts = Interlocked.Exchange(ref _cts, null);
            cts?.Cancel();
            _queue.Writer.TryComplete();
            if (_loopTask is not null)
            {
                // Waits at most 10 s. A timeout or loop exception is swallowed, and a hung
                // callback keeps running in the background.
                try { await _loopTask.WaitAsync(TimeSpan.FromSeconds(10)); }
                catch { }
            }
            cts?.Dispose();
            // Devre dışı bırakılmış (Failed) robot Stopped'a çekilmez.
            if (_state == RobotState.Running)
            {
                _state = RobotState.Stopped;
            }
        }

        /// <summary>Bir bar kapanışını robot kuyruğuna ekle.</summary>
        public bool EnqueueBarClose(string symbol, BarPeriod period, Bar bar)
            => Enqueue(RobotWorkItem.ForBarClose(symbol, period, bar), "bar kapanışı");

        /// <summary>Bir zamanlayıcı tetikini robot kuyruğuna ekle.</summary>
        public bool EnqueueSchedule(string jobName)
            => Enqueue(RobotWorkItem.ForSchedule(jobName), "zamanlanmış iş");

        /// <summary>Bir callback'i robot kuyruğuna ekle. <paramref name="callback"/> robot
        /// döngüsünde çalışır. Kuyruk doluysa false döner. <paramref name="callbackName"/>
        /// teşhis/drop log'u içindir.</summary>
        internal bool EnqueueCallback(string callbackName, Action callback)
            => Enqueue(RobotWorkItem.ForCallback(callbackName, callback), callbackName);

        /// <summary>
        /// Watchdog: çalışan callback <paramref name="hangThreshold"/>'u geçtiyse robotu
        /// <see cref="RobotState.Failed"/> yapar ve kuyruğunu kapatır. True dönerse robot
        /// devre dışı bırakıldı. Askıdaki çağrı durdurulmaz.
        /// </summary>
        public bool CheckHang(TimeSpan hangThreshold)
        {
            if (_state == RobotState.Failed)
            {
                return false;
            }
            var started = Interlocked.Read(in _callbackStartTicks);
            // 0 means no callback is running, so an idle robot is never treated as hung.
            if (started == 0)
            {
                return false;
            }
            // For example, a callback that started 12 s ago with a 10 s threshold gives 12 > 10,
            // and the robot is disabled.
            var hangDuration = DateTime.UtcNow - new DateTime(started, DateTimeKind.Utc);
            if (hangDuration <= hangThreshold)
            {
                return false;
            }
            // Runs on the watchdog's thread while the hung callback keeps running. Once that
            // callback returns, the loop sees Failed and exits. Completing the writer makes later
            // TryWrite calls fail.
            _state = RobotState.Failed;
            _queue.Writer.TryComplete();
            _logger.LogError(Name, $"Robot bir callback'te ~{hangDuration.TotalSeconds:F0}sn askıda kaldı — devre dışı bırakıldı " +
                "(host ve diğer robotlar etkilenmez).");
            return true;
        }

        /// <summary>Robot kodundaki async continuation'ı (await sonrası) robotun kendi
        /// kuyruğuna yazar. Robot durmuş ya da devre dışıysa veya kuyruk doluysa
        /// continuation thread pool'da çalıştırılır. Bu durumda atılmaz. Döndürülen bool
        /// kuyruğa alınıp alınmadığını gösterir.</summary>
        internal bool PostContinuation(SendOrPostCallback callback, object? state)
        {
            var currentState = _state;
            if (currentState is RobotState.Stopped or RobotState.Failed
                || !_queue.Writer.TryWrite(RobotWorkItem.ForContinuation(callback, state)))
            {
                // Stopped, failed or full means the continuation runs on the thread pool instead
                // of being lost, so awaiting robot code still completes. It then runs outside the
                // robot loop and may overlap it. Exceptions are logged here because an unhandled
                // exception on a pool work item would end the process.
                ThreadPool.UnsafeQueueUserWorkItem(_ =>
                {
                    try { callback(state); }
                    catch (Exception ex) { _logger.LogError(Name, $"Async robot kodu hatası: {ex.Message}", ex); }
                }, null);
                return false;
            }
            return true;
        }

        /// <summary>Beklemeyen yazma. Kuyruk doluysa olay atılır. Atılan olay ERROR olarak
        /// loglanır (en fazla <see cref="DropLogInterval"/> aralıkla) ve sayaca işlenir.</summary>
        private bool Enqueue(RobotWorkItem item, string description)
        {
            // A failed robot rejects work without touching the drop counter.
            if (_state == RobotState.Failed)
            {
                return false;
            }
            if (_queue.Writer.TryWrite(item))
            {
                return true;
            }
            var dropped = Interlocked.Increment(ref _droppedEvents);
            var now = DateTime.UtcNow.Ticks;
            // Rate-limits the drop log. Only the thread whose CompareExchange wins logs in each 10
            // s window. Every drop is still counted. For example, 1,000 drops within 3 s give one
            // log line and a counter of 1,000. The stamp starts at 0, so the first drop always
            // logs.
            var lastLog = Interlocked.Read(in _lastDropLogTicks);
            if (now - lastLog >= DropLogInterval.Ticks
                && Interlocked.CompareExchange(ref _lastDropLogTicks, now, lastLog) == lastLog)
            {
                _logger.LogError(Name, $"Robot olay kuyruğu dolu ({_queue.Reader.Count}); {description} işlenemedi. " +
                    $"Toplam kaçırılan olay: {dropped}. Robot gelen olaylara yetişemiyor.");
            }
            return false;
        }

        private async Task RunAsync(CancellationToken ct)
        {
            var reader = _queue.Reader;
            var tickInterval = TimeSpan.FromMilliseconds(_tickIntervalMilliseconds);
            // Tick yalnız tick üretim modunda çalışır. Aksi halde döngü yalnız olay bekler.
            var nextTickUtc = _runTickLoop ? DateTime.UtcNow : DateTime.MaxValue;
            if (_runTickLoop)
            {
                _logger.LogInfo(Name, "Continuous loop started.");
            }
            try
            {
                while (!ct.IsCancellationRequested && _state != RobotState.Failed)
                {
                    // Önce bekleyen olaylar (en fazla MaxEventsBetweenTicks adet), sonra tick.
                    var processed = 0;
                    // At most 256 items are handled per pass, so a flood of events cannot starve
                    // the tick schedule.
                    while (processed < MaxEventsBetweenTicks
                        && reader.TryRead(out var item))
                    {
                        Process(item);
                        processed++;
                        if (_state == RobotState.Failed || ct.IsCancellationRequested)
                        {
                            return;
                        }
                    }

                    // Tick üret: yalnız tick modunda ve planlanan zaman geldiğinde.
                    if (_runTickLoop && DateTime.UtcNow >= nextTickUtc)
                    {
                        // RunTick's return value becomes the next deadline. The continue drains
                        // pending events before any sleep.
                        nextTickUtc = RunTick(tickInterval);
                        continue;
                    }

                    // The loop sleeps only after a pass that processed nothing. After a busy pass
                    // it loops at once to keep draining.
                    if (processed == 0)
                    {
                        var wait = _runTickLoop
                            ? nextTickUtc - DateTime.UtcNow
                            : Timeout.InfiniteTimeSpan; // tüketici yalnız olay bekler
                        // The deadline has already passed, so the loop goes straight back to the
                        // tick. This also keeps a negative span away from CancelAfter, which
                        // rejects negative values other than infinite.
                        if (_runTickLoop && wait <= TimeSpan.Zero)
                        {
                            continue;
                        }
                        // Yeni iş, tick zamanı veya kapanma sinyalinde uyan.
                        var hasWork = await WaitForWorkAsync(reader, wait, ct).ConfigureAwait(false);
                        // False only once the writer is completed and the queue is empty. Items
                        // queued before Stop, CheckHang or the timeout shutdown are still drained
                        // first.
                        if (!hasWork)
                        {
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // normal kapanış
            }
            finally
            {
                // Only Running becomes Stopped, so Failed survives the loop's exit.
                if (_state == RobotState.Running)
                {
                    _state = RobotState.Stopped;
                }
                if (_runTickLoop)
                {
                    _logger.LogInfo(Name, "Continuous loop stopped.");
                }
            }
        }

        /// <summary>Kuyrukta iş olana, süre dolana veya kapanma sinyaline kadar bekler.
        /// Kuyruk kapandıysa false döner. Süre dolduysa true döner.</summary>
        private static async Task<bool> WaitForWorkAsync(
            System.Threading.Channels.ChannelReader<RobotWorkItem> reader,
            TimeSpan wait,
            CancellationToken ct)
        {
            if (wait == Timeout.InfiniteTimeSpan)
            {
                return await reader.WaitToReadAsync(ct).ConfigureAwait(false);
            }
            // Host cancellation still surfaces as OperationCanceledException, because the filter
            // below does not catch it. RunAsync handles it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(wait);
            try
            {
                return await reader.WaitToReadAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return true; // deadline doldu — tick süresi geldi
            }
        }

        private void Process(RobotWorkItem item)
        {
            var callbackName = item.Kind switch
            {
                RobotWorkKind.BarClose => "OnBarClose",
                RobotWorkKind.Schedule => $"OnSchedule({item.Name})",
                RobotWorkKind.Callback => item.Name!,
                _ => "async devamı"
            };
            try
            {
                switch (item.Kind)
                {
                    case RobotWorkKind.BarClose:
                        RunGuarded(callbackName, () => _robot.OnBarClose(item.Symbol!, item.Period, item.Bar!));
                        break;
                    case RobotWorkKind.Schedule:
                        RunGuarded(callbackName, () => _robot.OnSchedule(item.Name!));
                        break;
                    case RobotWorkKind.Callback:
                        RunGuarded(callbackName, item.Callback!);
                        break;
                    case RobotWorkKind.Continuation:
                        RunGuarded(callbackName, () => item.Continuation!(item.ContinuationState));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Robot exceptions are logged and the loop continues with the next item.
                _logger.LogError(Name, $"{callbackName} error: {ex.Message}", ex);
            }
        }

        /// <summary>Callback'i robot bağlamında çalıştırır ve süresini ölçer. Süre
        /// <see cref="_perCallbackTimeout"/>'u aşarsa ardışık aşım sayacı artar. Sınıra
        /// ulaşınca robot <see cref="RobotState.Failed"/> olur.</summary>
        private void RunGuarded(string callbackName, Action action)
        {
            // Published before the callback starts so CheckHang on another thread sees a running
            // callback. The finally resets it to 0 even when the callback throws.
            Interlocked.Exchange(ref _callbackStartTicks, DateTime.UtcNow.Ticks);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                RunWithContext(action);
            }
            finally
            {
                stopwatch.Stop();
                Interlocked.Exchange(ref _callbackStartTicks, 0);
            }
            // The timeout counter is only touched on the loop thread, so it is not interlocked.
            // For example, with a 5 s limit and a maximum of 3, runs of 6 s, 7 s, 1 s and 6 s give
            // 1, 2, 0, 1 and the robot stays up. Three slow runs in a row fail it. A callback that
            // throws skips this block, leaving the counter unchanged.
            if (stopwatch.Elapsed > _perCallbackTimeout)
            {
                _consecutiveTimeouts++;
                _logger.LogError(Name, $"{callbackName} {stopwatch.ElapsedMilliseconds}ms sürdü (limit {_perCallbackTimeout.TotalMilliseconds:F0}ms) — " +
                    $"üst üste {_consecutiveTimeouts}/{_maxConsecutiveTimeouts}");
                if (_consecutiveTimeouts >= _maxConsecutiveTimeouts)
                {
                    _state = RobotState.Failed;
                    _queue.Writer.TryComplete();
                    _logger.LogError(Name, "Robot sürekli zaman aşımına uğradı — devre dışı bırakıldı (host ve diğer robotlar etkilenmez).");
                }
            }
            else
            {
                _consecutiveTimeouts = 0;
            }
        }

        /// <summary>Eylem süresince SynchronizationContext'i robot bağlamına taşır, bitince
        /// önceki bağlamı geri yükler.</summary>
        private void RunWithContext(Action action)
        {
            var priorContext = SynchronizationContext.Current;
            // Any await inside robot code captures this context, so its continuation is posted
            // back to the robot's own queue.
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
            try
            {
                action();
            }
            finally
            {
                // Restoring matters because the loop runs on a pool thread. Leaving the robot
                // context installed would leak it into unrelated work.
                SynchronizationContext.SetSynchronizationContext(priorContext);
            }
        }

        /// <summary>Tek bir iş kuyruğu öğesi. Bar kapanışı, zamanlayıcı, continuation ve
        /// callback aynı kuyruktan aynı sırayla geçer.</summary>
        private sealed record RobotWorkItem(
            RobotWorkKind Kind,
            string? Symbol,
            BarPeriod Period,
            Bar? Bar,
            string? Name,
            SendOrPostCallback? Continuation,
            object? ContinuationState,
            Action? Callback = null)
        {
            /// <summary>
            /// Kinds other than bar close carry the default period and null symbol and bar.
            /// </summary>
            public static RobotWorkItem ForBarClose(string symbol, BarPeriod period, Bar bar)
                => new(RobotWorkKind.BarClose, symbol, period, bar, Name: null, Continuation: null, ContinuationState: null);

            public static RobotWorkItem ForSchedule(string jobName)
                => new(RobotWorkKind.Schedule, Symbol: null, default, Bar: null, jobName, Continuation: null, ContinuationState: null);

            public static RobotWorkItem ForContinuation(SendOrPostCallback callback, object? state)
                => new(RobotWorkKind.Continuation, Symbol: null, default, Bar: null, Name: null, callback, state);

            public static RobotWorkItem ForCallback(string callbackName, Action callback)
                => new(RobotWorkKind.Callback, Symbol: null, default, Bar: null, callbackName, Continuation: null, ContinuationState: null, callback);
        }

        private enum RobotWorkKind
        {
            BarClose,
            Schedule,
            Continuation,
            Callback
        }

        // Robot kodundaki tüm post'ları supervisor'ın kuyruğuna yönlendiren bağlam.
        // Kopyalanmaz, aynı örnek kullanılır.
        private sealed class RobotSynchronizationContext : SynchronizationContext
        {
            private RobotSupervisor? _owner;

            public RobotSynchronizationContext(RobotSupervisor owner) => _owner = owner;

            public override void Post(SendOrPostCallback d, object? state)
                => _owner?.PostContinuation(d, state);

            /// <summary>
            /// Send runs inline on the caller's thread and bypasses the queue.
            /// </summary>
            public override void Send(SendOrPostCallback d, object? state) => d(state);

            /// <summary>
            /// Returning the same instance keeps every copy routing to this supervisor.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
