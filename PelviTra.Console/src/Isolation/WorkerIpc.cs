using System.Text.Json;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace PelviTra.Console.Isolation;

internal sealed record BarClosedCommand(string Symbol, BarPeriod Period, Bar Bar);
internal sealed record WorkerReadyInfo(IReadOnlyList<string> RobotNames);

internal static class IpcJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public static JsonElement Element<T>(T value) => JsonSerializer.SerializeToElement(value, Options);

    /// <summary>
    /// A JSON null payload throws here instead of returning null.
    /// </summary>
    public static T Value<T>(JsonElement element)
        => JsonSerializer.Deserialize<T>(element, Options)
           ?? throw new InvalidOperationException($"IPC payload {typeof(T).Name} olarak okunamadı.");

    /// <summary>
    /// A JSON null or a default (Undefined) element means no payload; deserializing an Undefined
    /// element would throw instead.
    /// </summary>
    public static T? NullableValue<T>(JsonElement element) where T : class
        => element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
            ? null
            : JsonSerializer.Deserialize<T>(element, Options);
}

/// <summary>One line of the command pipe (parent to worker).</summary>
internal sealed record IpcCommand(string Operation, JsonElement Payload);

/// <summary>One line of the rpc pipe from the worker; the parent answers with the same id.</summary>
internal sealed record RpcRequest(long Id, string Operation, JsonElement Payload);

/// <summary>The parent's answer: a result, or the error that the call throws in the robot.</summary>
internal sealed record RpcResponse(long Id, JsonElement Result, string? Error);
