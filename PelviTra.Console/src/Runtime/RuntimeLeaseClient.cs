/*
 * Holds a server-issued runtime lease for one console process. AcquireAsync posts the device
 * identity and a per-object instance id, stores the returned lease in the shared
 * RuntimeLeaseProvider, and starts a background heartbeat loop. The loop waits one lease interval,
 * posts a heartbeat and refreshes the stored expiry; a rejected or failed heartbeat calls the
 * lease-lost callback and ends the loop. DisposeAsync cancels and awaits the loop, then tries to
 * release the lease with a DELETE before clearing the provider.
 */
#nullable enable
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using PelviTra.Console.Auth;

namespace PelviTra.Console.Runtime;

internal sealed class RuntimeLeaseClient : IAsyncDisposable
{
    /// <summary>
    /// Generated per client object and sent only in the acquire body; heartbeat and release headers
    /// use the InstanceId the server returns instead.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("D");
    private readonly HttpClient _httpClient;
    private readonly RuntimeLeaseProvider _leaseProvider;
    private readonly DeviceIdentity _deviceIdentity;
    /// <summary>
    /// Only forwarded as the takeover field of the acquire request.
    /// </summary>
    private readonly bool _takeover;
    /// <summary>
    /// Invoked by the heartbeat loop just before it exits on a rejected or failed heartbeat, never
    /// on cancellation.
    /// </summary>
    private readonly Action _onLeaseLost;
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;

    public RuntimeLeaseClient(
        HttpClient httpClient,
        RuntimeLeaseProvider provider,
        DeviceIdentity deviceIdentity,
        bool takeover,
        Action onLeaseLost)
    {
        _httpClient = httpClient;
        _leaseProvider = provider;
        _deviceIdentity = deviceIdentity;
        _takeover = takeover;
        _onLeaseLost = onLeaseLost;
    }

    public async Task<bool> AcquireAsync(CancellationToken cancellationToken)
    {
        // Falls back to "1.0.0" when the executing assembly carries no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        using var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/runtime-leases",
            new
            {
                instanceId = _instanceId,
                deviceId = _deviceIdentity.DeviceId,
                devicePublicKey = _deviceIdentity.PublicKey,
                clientVersion = version,
                takeover = _takeover
            },
            cancellationToken);

        // A non-success status returns false instead of throwing, and only the message extracted
        // by SafeMessage is printed, not the raw body.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            System.Console.WriteLine($"[License] Console çalışma hakkı alınamadı ({(int)response.StatusCode}): {SafeMessage(body)}");
            return false;
        }

        var lease = await response.Content.ReadFromJsonAsync<RuntimeLeaseApiResponse>(cancellationToken);
        // A missing body or a blank lease id also counts as failure; nothing is stored and no
        // heartbeat starts.
        if (lease is null || string.IsNullOrWhiteSpace(lease.LeaseId))
        {
            return false;
        }

        _leaseProvider.Set(new RuntimeLeaseSnapshot(
            lease.LeaseId,
            lease.InstanceId,
            lease.ExpiresAtUtc,
            lease.HeartbeatIntervalSeconds,
            lease.AllowedSeats,
            lease.ActiveLeases));
        // Linked, so cancelling the caller's token also stops the heartbeat; DisposeAsync cancels
        // it directly.
        _heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited here: the loop runs in the background until cancelled or the lease is lost,
        // and DisposeAsync awaits it.
        _heartbeatTask = RunHeartbeatAsync(_heartbeatCts.Token);
        return true;
    }

    private async Task RunHeartbeatAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Reread every round so a cleared provider ends the loop and the expiry set on the
            // previous round is carried into the next snapshot.
            var lease = _leaseProvider.Current;
            if (lease is null)
            {
                return;
            }

            try
            {
                // The wait comes first, so the first heartbeat goes out one interval after
                // acquire, e.g. 30 seconds for an interval of 30; the interval always comes from
                // the acquire response.
                await Task.Delay(TimeSpan.FromSeconds(lease.HeartbeatIntervalSeconds), cancellationToken);
                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"/api/v1/runtime-leases/{Uri.EscapeDataString(lease.LeaseId)}/heartbeat");
                request.Headers.TryAddWithoutValidation("X-Console-Instance-Id", lease.InstanceId);
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    System.Console.WriteLine($"[License] Heartbeat reddedildi ({(int)response.StatusCode}); Console durduruluyor.");
                    _onLeaseLost();
                    return;
                }

                var heartbeat = await response.Content.ReadFromJsonAsync<HeartbeatApiResponse>(cancellationToken);
                if (heartbeat is not null)
                {
                    // Only the expiry is replaced; the interval returned by the heartbeat is not
                    // applied.
                    _leaseProvider.Set(lease with { ExpiresAtUtc = heartbeat.ExpiresAtUtc });
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation from disposal or the caller ends the loop quietly without calling
                // the callback.
                return;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a network error or unreadable JSON, is handled like
                // a rejection.
                System.Console.WriteLine($"[License] Heartbeat hatası: {ex.Message}. Console durduruluyor.");
                _onLeaseLost();
                return;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first wakes the loop out of its delay so the await below finishes promptly;
        // its exceptions are swallowed.
        _heartbeatCts?.Cancel();
        if (_heartbeatTask is not null)
        {
            try { await _heartbeatTask; }
            catch { }
        }

        // The release is attempted only when a lease is stored, bounded to 5 seconds, and any
        // failure is ignored.
        var lease = _leaseProvider.Current;
        if (lease is not null)
        {
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Delete,
                    $"/api/v1/runtime-leases/{Uri.EscapeDataString(lease.LeaseId)}");
                request.Headers.TryAddWithoutValidation("X-Console-Instance-Id", lease.InstanceId);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await _httpClient.SendAsync(request, timeout.Token);
            }
            catch { }
        }

        // Cleared even when the DELETE failed or timed out.
        _leaseProvider.Clear();
        _heartbeatCts?.Dispose();
    }

    /// <summary>
    /// Returns the top-level "message" string when present; a body that is not JSON, not an object,
    /// lacks the property or holds a non-string falls to the catch or the fallback texts.
    /// </summary>
    private static string SafeMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("message", out var message)
                ? message.GetString() ?? "Bilinmeyen hata"
                : "İstek reddedildi";
        }
        catch
        {
            return "İstek reddedildi";
        }
    }

    /// <summary>
    /// Deserialized from the acquire response; EvictedLeaseId is never read.
    /// </summary>
    private sealed record RuntimeLeaseApiResponse(
        string LeaseId,
        string InstanceId,
        DateTime ExpiresAtUtc,
        int HeartbeatIntervalSeconds,
        int AllowedSeats,
        int ActiveLeases,
        string? EvictedLeaseId);

    private sealed record HeartbeatApiResponse(string LeaseId, DateTime ExpiresAtUtc, int HeartbeatIntervalSeconds);
}
