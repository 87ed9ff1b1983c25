/*
 * Tests the polling endpoint end to end on an in-memory test server. Each test builds a host with
 * an optional stub provider and an optional options callback, starts it, and sends requests
 * through the test client. The tests cover the default route and JSON shape, a configured route
 * replacing the default, the answer when the provider throws, route validation in
 * AddHealthPolling, and the startup failure when no provider is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Monitoring.Configuration;
using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Controllers;
using MiriMex.Monitoring.Models;
using Xunit;

namespace MiriMex.Monitoring.Tests;

public class HealthPollingEndpointTests
{
    /// <summary>
    /// The delegate runs on each request. A throwing delegate makes GetHealthAsync throw directly
    /// instead of returning a faulted task.
    /// </summary>
    private sealed class StubProvider(Func<PollingHealthResponse> answer) : IHealthDataProvider
    {
        public Task<PollingHealthResponse> GetHealthAsync() => Task.FromResult(answer());
    }

    // Joins the library as a host does; the test runner is the entry assembly, so the controller
    // is added as an application part.
    private static async Task<WebApplication> StartAsync(Func<PollingHealthResponse>? answer, Action<HealthPollingOptions>? configure = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddControllers().AddApplicationPart(typeof(HealthPollingController).Assembly);
        // Passing null skips registration, so a test can see what happens without a provider.
        if (answer != null)
            builder.Services.AddScoped<IHealthDataProvider>(_ => new StubProvider(answer));
        // A null configure keeps the default prefix, which serves /api/health/polling.
        builder.Services.AddHealthPolling(configure);

        WebApplication app = builder.Build();
        app.MapControllers();
        // A missing provider surfaces here, at startup, as the last test shows.
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Fails the test on any status other than 200 before parsing, so even the provider-failure
    /// case must answer 200 with an error body.
    /// </summary>
    private static async Task<JsonElement> GetJsonAsync(WebApplication app, string path)
    {
        HttpResponseMessage response = await app.GetTestClient().GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Polling_AtDefaultRoute_AnswersProviderBodyStampedAtRequest()
    {
        // The provider's timestamp is a day old, but the assertion below expects a time no earlier
        // than the request, so the endpoint must restamp it.
        await using WebApplication app = await StartAsync(() => new PollingHealthResponse
        {
            Status = "Degraded",
            Timestamp = DateTime.UtcNow.AddDays(-1),
            Dependencies = new List<DependencyStatus>
            {
                new() { Name = "db", Status = "Healthy" },
                new() { Name = "mail", Status = "Degraded", Details = "HTTP 503" }
            }
        });
        DateTime before = DateTime.UtcNow;

        JsonElement body = await GetJsonAsync(app, "/api/health/polling");

        Assert.Equal("Degraded", body.GetProperty("status").GetString());
        // A timestamp carrying an offset may be parsed as local time, so it is converted before
        // being compared with the UTC start.
        Assert.True(body.GetProperty("timestamp").GetDateTime().ToUniversalTime() >= before);
        JsonElement[] dependencies = body.GetProperty("dependencies").EnumerateArray().ToArray();
        Assert.Equal(new[] { "db", "mail" }, dependencies.Select(d => d.GetProperty("name").GetString()));
        Assert.Equal("HTTP 503", dependencies[1].GetProperty("details").GetString());
    }

    [Fact]
    public async Task Polling_RouteWithSlashes_ReplacesDefaultPrefix()
    {
        // A response left at its defaults serialises as Healthy. The slashes around /ops/health/
        // are trimmed, so the action answers at /ops/health/polling and the default path returns
        // 404.
        await using WebApplication app = await StartAsync(() => new PollingHealthResponse(), o => o.Route = "/ops/health/");

        Assert.Equal("Healthy", (await GetJsonAsync(app, "/ops/health/polling")).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await app.GetTestClient().GetAsync("/api/health/polling")).StatusCode);
    }

    [Fact]
    public async Task Polling_ProviderThrows_AnswersUnhealthyWithGenericMessage()
    {
        // The body must carry only the fixed message and an empty dependency list, never the
        // exception text.
        await using WebApplication app = await StartAsync(() => throw new InvalidOperationException("secret connection string"));

        JsonElement body = await GetJsonAsync(app, "/api/health/polling");

        Assert.Equal("Unhealthy", body.GetProperty("status").GetString());
        Assert.Equal("Health check operation failed", body.GetProperty("message").GetString());
        Assert.Empty(body.GetProperty("dependencies").EnumerateArray());
        Assert.DoesNotContain("secret", body.GetRawText());
    }

    [Fact]
    public void AddHealthPolling_RouteEmptyAfterTrimming_Throws()
    {
        // A lone slash trims to an empty route and is rejected during registration, before any
        // host is built.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddHealthPolling(o => o.Route = "/"));
    }

    [Fact]
    public async Task Start_WithoutProvider_FailsNamingTheProvider()
    {
        // The failure comes from starting the host, not from a first request, and its message
        // names the interface.
        InvalidOperationException exception = await Assert.ThrowsAsync<InvalidOperationException>(() => StartAsync(null));

        Assert.Contains(nameof(IHealthDataProvider), exception.Message);
    }
}
