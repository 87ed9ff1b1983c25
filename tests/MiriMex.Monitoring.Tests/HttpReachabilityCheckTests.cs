/*
 * Tests HttpReachabilityCheck against a fake message handler that records the request and answers
 * through a delegate, so no request reaches a network. The tests check that a HEAD request goes to
 * the configured URL, how status codes, thrown request errors and stalls map to statuses and
 * details, and which constructor arguments are rejected.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MiriMex.Monitoring.Checks;
using MiriMex.Monitoring.Models;
using Xunit;

namespace MiriMex.Monitoring.Tests;

public class HttpReachabilityCheckTests
{
    private static readonly Uri Url = new("http://127.0.0.1:5080/status");

    private sealed class Handler(Func<CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Holds the last request sent, so a test can inspect its method and URI after the check
        /// returns.
        /// </summary>
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return answer(cancellationToken);
        }
    }

    /// <summary>
    /// Every check here is named api and is critical. Only the stall case passes a timeout.
    /// </summary>
    private static Task<DependencyStatus> CheckAsync(Handler handler, TimeSpan? timeout = null) =>
        new HttpReachabilityCheck("api", Url, critical: true, new HttpClient(handler), timeout: timeout).CheckAsync(CancellationToken.None);

    /// <summary>
    /// A 404 still counts as Healthy with no details. A 503 is Degraded with details HTTP 503, not
    /// Unhealthy, even though the check is critical.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "Healthy", null)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "Degraded", "HTTP 503")]
    public async Task CheckAsync_SendsHeadAndRatesTheAnswer(HttpStatusCode code, string status, string? details)
    {
        Handler handler = new(_ => Task.FromResult(new HttpResponseMessage(code)));

        DependencyStatus result = await CheckAsync(handler);

        Assert.Equal(HttpMethod.Head, handler.Request!.Method);
        Assert.Equal(Url, handler.Request.RequestUri);
        Assert.Equal(("api", status, details), (result.Name, result.Status, result.Details));
    }

    [Fact]
    public async Task CheckAsync_NoAnswer_IsUnhealthy()
    {
        // An HttpRequestException maps to Unreachable. The stalled handler waits on its token, so
        // only the 50 ms timeout ends it, giving Timed out.
        DependencyStatus refused = await CheckAsync(new Handler(_ => throw new HttpRequestException("refused")));
        DependencyStatus stalled = await CheckAsync(new Handler(async token =>
        {
            await Task.Delay(Timeout.Infinite, token);
            return new HttpResponseMessage();
        }), TimeSpan.FromMilliseconds(50));

        Assert.Equal(("Unhealthy", "Unreachable"), (refused.Status, refused.Details));
        Assert.Equal(("Unhealthy", "Timed out"), (stalled.Status, stalled.Details));
    }

    [Fact]
    public void Constructor_RejectsRelativeUrlAndBlankName()
    {
        // A relative URI and a whitespace-only name both throw ArgumentException at construction.
        Assert.Throws<ArgumentException>(() => new HttpReachabilityCheck("api", new Uri("/status", UriKind.Relative), true, new HttpClient()));
        Assert.Throws<ArgumentException>(() => new HttpReachabilityCheck(" ", Url, true, new HttpClient()));
    }
}
