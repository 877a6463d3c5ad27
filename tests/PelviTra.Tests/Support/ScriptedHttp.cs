using System.Collections.Concurrent;
using System.Net;

namespace PelviTra.Tests.Support;

/// <summary>An HTTP server of the test's own: each request is answered by the script and kept.</summary>
public sealed class ScriptedHttp(Func<HttpRequestMessage, int, HttpResponseMessage> answer) : HttpMessageHandler
{
    private int _count;

    public ConcurrentQueue<(DateTime At, Uri Uri)> Requests { get; } = new();

    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://api.test") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Enqueue((DateTime.UtcNow, request.RequestUri!));
        return Task.FromResult(answer(request, Interlocked.Increment(ref _count)));
    }

    public static HttpResponseMessage Status(HttpStatusCode status) => new(status);
}
