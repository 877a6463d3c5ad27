using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using PelviTra.Console.Auth;
using PelviTra.Console.Runtime;
using PelviTra.Stub;

namespace PelviTra.Tests.Support;

/// <summary>The stand-in backend of stubs/, started in the test process on a free loopback port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public static async Task<StandIn> StartAsync()
    {
        var app = StubBackend.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new StandIn(app, app.Urls.First());
    }

    public async Task PostTickAsync(string symbol, decimal price, DateTimeOffset time, long volume = 100)
    {
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(BaseUrl + "/api/v1/stub/ticks",
            new { symbol, price, volume, timestampMs = time.ToUnixTimeMilliseconds() });
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Signs the demo user in as the console does. The stand-in never grants a lease, so the test
    /// begins behind it: the lease in the provider is the test's own.
    /// </summary>
    internal async Task<(ConsoleSession Session, HttpClient Api, RuntimeLeaseProvider Leases)> SignInWithTestLeaseAsync()
    {
        var session = new ConsoleSession();
        var api = new HttpClient(session) { BaseAddress = new Uri(BaseUrl) };
        await session.SignInAsync(api, "demo@pelvitra.local", "demo", CancellationToken.None);
        var leases = new RuntimeLeaseProvider();
        leases.Set(new RuntimeLeaseSnapshot("test-lease", "test-instance", DateTime.UtcNow.AddHours(1), 60, 1, 1));
        return (session, api, leases);
    }

    /// <summary>Sends one message from the market-data hub to every connected console.</summary>
    public Task SendFromHubAsync(string method, object argument)
        => _app.Services.GetRequiredService<IHubContext<EnterpriseHub>>().Clients.All.SendAsync(method, argument);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
