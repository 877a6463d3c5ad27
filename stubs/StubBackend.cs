// Stand-in for the console's backend, which can't be had here: HTTP API, sign-in, licence server
// (it always refuses a runtime lease), history, market-data hub, broker and account stream. It
// works on its own data files and on what it is sent.
using System.Collections.Concurrent;
using System.Text.Json;
using AlveVio.SDK.Models;
using PelviTra.Contracts.MarketData;

namespace PelviTra.Stub;

public static class StubBackend
{
    public static async Task Main(string[] args) => await Create(args).RunAsync();

    /// <summary>The whole stand-in, ready to start; tests start it on a loopback port of their own.</summary>
    public static WebApplication Create(string[] args, string? dataDirectory = null)
    {
        dataDirectory ??= Path.Combine(AppContext.BaseDirectory, "data");
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNameCaseInsensitive = true);
        var data = JsonSerializer.Deserialize<BackendData>(File.ReadAllText(Path.Combine(dataDirectory, "backend.json")), JsonSerializerOptions.Web)!;
        builder.Services.AddSingleton(data);
        builder.Services.AddSingleton<Sessions>();
        builder.Services.AddSingleton(_ => MarketStore.Load(Path.Combine(dataDirectory, "bars-1m.csv")));
        builder.Services.AddSingleton<MarketFeed>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MarketFeed>());
        builder.Services.AddSingleton<Broker>();
        var app = builder.Build();

        var api = app.MapGroup("/api/v1");
        MapSignIn(api);
        MapRuntimeLeases(api);
        MapHistory(api);
        MapUserData(api);
        Broker.Map(api);
        api.MapPost("/stub/ticks", (TickPost tick, MarketFeed feed) =>
            tick.Price <= 0 ? Results.BadRequest(new { message = $"Fiyat geçersiz: {tick.Price}" })
            : feed.Post(tick.Symbol, tick.Price, tick.Volume, tick.TimestampMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.UtcNow)
                ? Results.Accepted()
                : Results.BadRequest(new { message = $"Bilinmeyen sembol: {tick.Symbol}" }));
        app.MapHub<EnterpriseHub>("/hub/enterprise");
        app.MapHub<AccountsHub>("/hub/accounts");
        return app;
    }

    private static void MapSignIn(RouteGroupBuilder api)
    {
        api.MapPost("/auth/sign-in", (SignIn request, BackendData data, Sessions sessions) =>
            data.Users.Any(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase) && u.Password == request.Password)
                ? Results.Ok(new { accessToken = sessions.Issue(sessions.AccessTokens, request.Email) })
                : Results.Json(new { message = "E-posta veya şifre hatalı." }, statusCode: 401));
        api.MapPost("/auth/stream-token", (HttpContext http, Sessions sessions) =>
            sessions.UserOf(http) is { } email
                ? Results.Ok(new { token = sessions.Issue(sessions.StreamTokens, email) })
                : Results.Unauthorized());
    }

    /// <summary>As a licence server the stand-in always refuses: no lease is ever granted or kept.</summary>
    private static void MapRuntimeLeases(RouteGroupBuilder api)
    {
        const string refusal = "Bu ortamda Console çalışma hakkı verilmez (lisans sunucusu yok).";
        api.MapPost("/runtime-leases", () => Results.Json(new { message = refusal }, statusCode: 403));
        api.MapPost("/runtime-leases/{leaseId}/heartbeat", (string leaseId) => Results.Json(new { message = refusal }, statusCode: 403));
        api.MapDelete("/runtime-leases/{leaseId}", (string leaseId) => Results.Json(new { message = refusal }, statusCode: 403));
    }

    private static void MapHistory(RouteGroupBuilder api)
    {
        api.MapGet("/market-data/bars", (string? symbol, string? interval, int? countBack, string? cursor, MarketStore store) =>
        {
            if (!HistoricalBarsQueryPolicy.TryCreateCanonical(symbol ?? "", interval ?? "", null, null, null, null, null,
                    countBack, null, cursor, false, out var query, out var error))
                return Results.BadRequest(new { message = error });
            if (!store.IsKnown(query!.Symbol))
                return Results.NotFound(new { message = $"Bilinmeyen sembol: {query.Symbol}" });
            var before = query.Cursor is not null && HistoricalBarsCursor.TryDecode(query.Cursor, query, out var b) ? b : DateTimeOffset.MaxValue;
            var all = store.Closed(query.Symbol, query.Interval, DateTimeOffset.UtcNow).Where(x => x.OpenTimeUtc < before).ToList();
            var page = all.Skip(Math.Max(0, all.Count - query.Limit)).ToList();
            var next = all.Count > page.Count ? HistoricalBarsCursor.Encode(query, page[0].OpenTimeUtc) : null;
            return Results.Ok(new { symbol = query.Symbol, interval = query.Interval, bars = page, nextCursor = next, isPartial = false });
        });
    }

    private static void MapUserData(RouteGroupBuilder api)
    {
        api.MapGet("/accounts", (HttpContext http, BackendData data, Sessions sessions) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : Results.Ok(data.Accounts));
        api.MapGet("/licenses/me", (HttpContext http, BackendData data, Sessions sessions) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : Results.Ok(data.License));
        api.MapGet("/plans/me", (HttpContext http, BackendData data, Sessions sessions) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : Results.Ok(data.Plan));
        api.MapGet("/licenses", (HttpContext http, BackendData data, Sessions sessions) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : Results.Ok(data.Licenses));

        // Symbol lists, in memory, in the envelope the console reads.
        var lists = new ConcurrentDictionary<int, (string Name, string[] Codes)>();
        var nextId = 0;
        object Envelope(int id) => new { success = true, message = "ok", data = new { id, name = lists[id].Name, symbols = lists[id].Codes.Select(code => new { code }) } };
        api.MapPost("/symbol-lists", (ListChanges body, HttpContext http, Sessions sessions) =>
        {
            if (sessions.UserOf(http) is null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.Ok(new { success = false, message = "Liste adı gerekli.", data = (object?)null });
            var id = Interlocked.Increment(ref nextId);
            lists[id] = (body.Name.Trim(), Normalize(body.SymbolCodes ?? []));
            return Results.Ok(Envelope(id));
        });
        api.MapPut("/symbol-lists/{id:int}", (int id, ListChanges body, HttpContext http, Sessions sessions) =>
        {
            if (sessions.UserOf(http) is null) return Results.Unauthorized();
            if (!lists.TryGetValue(id, out var list)) return Results.NotFound();
            // No codes means the membership stays as it is.
            lists[id] = (string.IsNullOrWhiteSpace(body.Name) ? list.Name : body.Name.Trim(), body.SymbolCodes is null ? list.Codes : Normalize(body.SymbolCodes));
            return Results.Ok(Envelope(id));
        });
        api.MapDelete("/symbol-lists/{id:int}", (int id, HttpContext http, Sessions sessions) =>
            sessions.UserOf(http) is null ? Results.Unauthorized()
            : lists.TryRemove(id, out _) ? Results.Ok(new { success = true, message = "silindi", data = (object?)null })
            : Results.NotFound());
    }

    private static string[] Normalize(IEnumerable<string> codes)
        => codes.Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct().ToArray();

    private sealed record SignIn(string Email, string Password);
    private sealed record ListChanges(string Name, IReadOnlyList<string>? SymbolCodes);
    private sealed record TickPost(string Symbol, decimal Price, long Volume, long? TimestampMs);
}

/// <summary>Stand-in data file: users, accounts and licence data.</summary>
public sealed record BackendData(
    IReadOnlyList<BackendUser> Users,
    IReadOnlyList<BackendAccount> Accounts,
    UserLicense License,
    UserPlanInfo Plan,
    IReadOnlyList<UserLicenseInfo> Licenses);

public sealed record BackendUser(string Email, string Password);

public sealed record BackendAccount(bool IsDefault, string AccountNumber, string Name, string BrokerageCode,
    string BrokerageName, string SessionStatus, string Ownership, decimal Cash);

/// <summary>Stand-in sign-in: access and stream tokens it issued, mapped to the user's e-mail.</summary>
public sealed class Sessions
{
    public ConcurrentDictionary<string, string> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, string> StreamTokens { get; } = new();

    public string Issue(ConcurrentDictionary<string, string> tokens, string email)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        tokens[token] = email;
        return token;
    }

    public string? UserOf(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && AccessTokens.TryGetValue(header[7..], out var email) ? email : null;
    }

    /// <summary>Hub connections carry the stream token as a bearer header or, on WebSockets, as access_token.</summary>
    public string? StreamUserOf(HttpContext? http)
    {
        if (http is null) return null;
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : http.Request.Query["access_token"].ToString();
        return StreamTokens.TryGetValue(token, out var email) ? email : null;
    }
}
