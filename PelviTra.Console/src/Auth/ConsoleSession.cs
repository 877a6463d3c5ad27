using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace PelviTra.Console.Auth;

/// <summary>
/// The signed-in user: the handler of the API's HttpClient, which adds the access token to every
/// request, and the source of the short-lived stream tokens the hubs take.
/// </summary>
internal sealed class ConsoleSession() : DelegatingHandler(new HttpClientHandler())
{
    private string? _accessToken;

    public async Task SignInAsync(HttpClient api, string email, string password, CancellationToken cancellationToken)
    {
        using var response = await api.PostAsJsonAsync("/api/v1/auth/sign-in", new { email, password }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Oturum açılamadı (HTTP {(int)response.StatusCode}).");
        var answer = await response.Content.ReadFromJsonAsync<SignInAnswer>(cancellationToken).ConfigureAwait(false);
        _accessToken = string.IsNullOrWhiteSpace(answer?.AccessToken)
            ? throw new InvalidOperationException("Oturum yanıtında erişim anahtarı yok.")
            : answer.AccessToken;
    }

    /// <summary>Empty when the session was taken over elsewhere (or has ended).</summary>
    public Func<CancellationToken, Task<string>> StreamTokens(HttpClient api) => async cancellationToken =>
    {
        using var response = await api.PostAsync("/api/v1/auth/stream-token", null, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Unauthorized)
            return string.Empty;
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<StreamTokenAnswer>(cancellationToken).ConfigureAwait(false))?.Token ?? string.Empty;
    };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (_accessToken is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return base.SendAsync(request, cancellationToken);
    }

    private sealed record SignInAnswer(string AccessToken);
    private sealed record StreamTokenAnswer(string Token);
}
