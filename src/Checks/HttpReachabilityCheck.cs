/*
 * Checks whether a fixed absolute URL answers a HEAD request within a time limit and turns the
 * outcome into a DependencyStatus. CheckAsync links the caller's token to its own limit and sends
 * the request. It then maps the status code, a timeout or a failed request through Result, which
 * stamps the configured Name.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Models;

namespace MiriMex.Monitoring.Checks;

/// <summary>
/// Reachability of a fixed URL: an answer below 500 is healthy (a client fault answer counts),
/// 500 and above is degraded, and no answer within the time limit is unhealthy.
/// </summary>
public sealed class HttpReachabilityCheck : IHealthDependency
{
    /// <summary>
    /// Used when no timeout is passed. The Timeout property exposes the chosen value, so
    /// HealthDependencyRunner applies the same limit around the call.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly Uri _url;
    private readonly TimeSpan _timeout;
    private readonly ILogger? _logger;

    public HttpReachabilityCheck(string name, Uri url, bool critical, HttpClient http, ILogger? logger = null, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A dependency name is required.", nameof(name));
        if (!url.IsAbsoluteUri)
            throw new ArgumentException("The URL must be absolute.", nameof(url));

        Name = name;
        _url = url;
        Critical = critical;
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _logger = logger;
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>The check's time limit.</summary>
    public TimeSpan Timeout => _timeout;

    public string Name { get; }
    public bool Critical { get; }

    public async Task<DependencyStatus> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(_timeout);

            using HttpRequestMessage request = new(HttpMethod.Head, _url);
            using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token);

            // Example: 404 gives Healthy with no details, and 503 gives Degraded with "HTTP 503".
            int code = (int)response.StatusCode;
            return code < 500 ? Result("Healthy", null) : Result("Degraded", $"HTTP {code}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so this limit or the
            // HttpClient's own timeout fired; a cancelled caller token lets the exception
            // propagate.
            return Result("Unhealthy", "Timed out");
        }
        catch (HttpRequestException exception)
        {
            // The exception goes only to the log, not into Details; any other exception type
            // propagates.
            _logger?.LogWarning(exception, "Reachability check failed for {Dependency}", Name);
            return Result("Unhealthy", "Unreachable");
        }
    }
    private DependencyStatus Result(string status, string? details) => new()
    {
        Name = Name,
        Status = status,
        Details = details
    };
}
