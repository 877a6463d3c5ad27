namespace PelviTra.Console.Runtime;

/// <summary>The lease the console holds now; null before it is granted and after it is released.</summary>
internal sealed class RuntimeLeaseProvider
{
    private RuntimeLeaseSnapshot? _current;

    public RuntimeLeaseSnapshot? Current => Volatile.Read(ref _current);

    public void Set(RuntimeLeaseSnapshot lease) => Volatile.Write(ref _current, lease);

    public void Clear() => Volatile.Write(ref _current, null);
}

internal sealed record RuntimeLeaseSnapshot(
    string LeaseId,
    string InstanceId,
    DateTime ExpiresAtUtc,
    int HeartbeatIntervalSeconds,
    int AllowedSeats,
    int ActiveLeases);
