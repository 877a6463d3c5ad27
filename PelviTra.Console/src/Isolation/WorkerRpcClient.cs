using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PelviTra.Console.Isolation;

/// <summary>
/// The worker's end of the rpc pipe: one JSON <see cref="RpcRequest"/> a line out, one
/// <see cref="RpcResponse"/> a line back, matched by id, so calls from many robots can be in
/// flight at once. An error answered by the parent is thrown in the calling robot.
/// </summary>
internal sealed class WorkerRpcClient : IAsyncDisposable
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _closing = new();
    private readonly Task _readLoop;
    private long _nextId;

    public WorkerRpcClient(Stream pipe)
    {
        _reader = new StreamReader(pipe, new UTF8Encoding(false), leaveOpen: true);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        _readLoop = Task.Run(ReadLoopAsync);
    }

    /// <summary>
    /// Blocks the calling robot until the answer comes. Awaits inside never return to the robot's
    /// own context, so a robot thread waiting here cannot deadlock its queue.
    /// </summary>
    public T Call<T>(string op, object? payload = null)
        => Task.Run(() => CallAsync<T>(op, payload)).GetAwaiter().GetResult();

    public T? CallNullable<T>(string op, object? payload = null) where T : class
        => IpcJson.NullableValue<T>(Task.Run(() => SendAsync(op, payload, CancellationToken.None, DefaultTimeout)).GetAwaiter().GetResult());

    public async Task<T> CallAsync<T>(string op, object? payload, CancellationToken ct = default, TimeSpan? timeout = null)
        => IpcJson.Value<T>(await SendAsync(op, payload, ct, timeout ?? DefaultTimeout).ConfigureAwait(false));

    private async Task<JsonElement> SendAsync(string op, object? payload, CancellationToken ct, TimeSpan timeout)
    {
        var id = Interlocked.Increment(ref _nextId);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            var line = JsonSerializer.Serialize(new RpcRequest(id, op, IpcJson.Element(payload)), IpcJson.Options);
            await _writeGate.WaitAsync(ct).ConfigureAwait(false);
            try { await _writer.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false); }
            finally { _writeGate.Release(); }
            return await answer.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"Console '{op}' isteğine {timeout.TotalSeconds:F0} sn içinde yanıt vermedi.");
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoopAsync()
    {
        Exception closed = new IOException("Console bağlantısı kapandı.");
        try
        {
            while (await _reader.ReadLineAsync(_closing.Token).ConfigureAwait(false) is { } line)
            {
                RpcResponse? response;
                try { response = JsonSerializer.Deserialize<RpcResponse>(line, IpcJson.Options); }
                catch (JsonException) { continue; }
                if (response is null || !_pending.TryGetValue(response.Id, out var answer)) continue;
                if (response.Error is not null) answer.TrySetException(new InvalidOperationException(response.Error));
                else answer.TrySetResult(response.Result);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            closed = ex;
        }
        foreach (var pending in _pending.Values) pending.TrySetException(closed);
    }

    public async ValueTask DisposeAsync()
    {
        _closing.Cancel();
        try { await _readLoop.ConfigureAwait(false); } catch { }
        _writer.Dispose();
        _reader.Dispose();
        _closing.Dispose();
    }
}
