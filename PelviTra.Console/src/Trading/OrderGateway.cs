/*
 * Routes order send, update and cancel calls to the API through a confirmation prompt, turning
 * each outcome into an OrderResult rather than an exception. Each method builds a one-line summary
 * and asks the prompt. A declined order gets a declined result and no request is sent. Otherwise
 * the request goes out and ReadResultAsync reads the broker's result from the body whatever the
 * status code.
 */
using System.Net.Http.Json;
using AlveVio.SDK.Models;

namespace PelviTra.Console.Trading;

/// <summary>
/// Sends, updates and cancels broker orders through the API, each only after the user accepts the
/// conviction prompt. A declined order is answered Cancelled and nothing is sent.
/// </summary>
internal sealed class OrderGateway(HttpClient httpClient, ConvictionPrompt prompt)
{
    internal const string Endpoint = "/api/v1/orders";

    public async Task<OrderResult> SendAsync(OrderRequest order, CancellationToken cancellationToken)
    {
        // Example: side, quantity, symbol and type, then the price only when one is set, then the
        // account; a market order without a price has no price part.
        var summary = $"{order.Side} {order.Quantity} {order.Symbol} {order.Type}" +
                      (order.Price is { } price ? $" fiyat {price}" : "") + $" hesap {order.AccountNumber}";
        // Only a declined send carries the client order id back; declined updates and cancels
        // leave it null.
        if (!await prompt.ConfirmAsync(summary, cancellationToken).ConfigureAwait(false))
            return Declined(order.ClientOrderId);
        // Network failures throw out of this method; only requests that get a response become
        // results.
        using var response = await httpClient.PostAsJsonAsync(Endpoint, order, cancellationToken).ConfigureAwait(false);
        return await ReadResultAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<OrderResult> UpdateAsync(OrderUpdateRequest order, CancellationToken cancellationToken)
    {
        if (!await prompt.ConfirmAsync($"Emir {order.OrderId} güncellensin: {order.Quantity} lot, fiyat {order.Price} hesap {order.AccountNumber}", cancellationToken).ConfigureAwait(false))
            return Declined(null);
        // The order id is escaped into the path so an id with slashes or spaces stays one segment.
        using var response = await httpClient.PutAsJsonAsync($"{Endpoint}/{Uri.EscapeDataString(order.OrderId)}", order, cancellationToken).ConfigureAwait(false);
        return await ReadResultAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The broker finds the order by its id; symbol and account narrow it when given.</summary>
    public async Task<OrderResult> CancelAsync(string orderId, string? symbol, string? accountNumber, CancellationToken cancellationToken)
    {
        if (!await prompt.ConfirmAsync($"Emir {orderId} iptal edilsin{(symbol is null ? "" : $" ({symbol})")}", cancellationToken).ConfigureAwait(false))
            return Declined(null);
        // Empty or whitespace values are left out. Example: symbol X and no account gives
        // ?symbol=X; neither gives no query at all.
        var query = string.Join('&', new[] { ("symbol", symbol), ("accountNumber", accountNumber) }
            .Where(p => !string.IsNullOrWhiteSpace(p.Item2))
            .Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2!)}"));
        using var response = await httpClient.DeleteAsync($"{Endpoint}/{Uri.EscapeDataString(orderId)}{(query.Length > 0 ? "?" + query : "")}", cancellationToken).ConfigureAwait(false);
        return await ReadResultAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static OrderResult Declined(string? clientOrderId) => new()
    {
        IsSuccess = false,
        ClientOrderId = clientOrderId,
        Status = OrderStatus.Cancelled,
        ErrorCode = "declined",
        ErrorMessage = "Emir kullanıcı tarafından onaylanmadı; gönderilmedi."
    };

    /// <summary>The broker answers an OrderResult, refusals included; any other answer is an error result.</summary>
    private static async Task<OrderResult> ReadResultAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A null or unparseable body falls through to the error result below; the status code
            // alone never decides success.
            if (await response.Content.ReadFromJsonAsync<OrderResult>(cancellationToken).ConfigureAwait(false) is { } result)
                return result;
        }
        catch (System.Text.Json.JsonException) { }
        // Example: a 502 whose body is not an OrderResult gives ErrorCode http_502 and status
        // Error.
        return new OrderResult
        {
            IsSuccess = false,
            Status = OrderStatus.Error,
            ErrorCode = $"http_{(int)response.StatusCode}",
            ErrorMessage = $"Emir işlemi tamamlanamadı (HTTP {(int)response.StatusCode})."
        };
    }
}
