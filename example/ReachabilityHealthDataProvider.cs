/*
 * Builds one HTTP reachability check per child of the Dependencies section and runs them together
 * through HealthDependencyRunner. The combined status and per-dependency results are copied into
 * the polling response. The list is rebuilt from configuration on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MiriMex.Monitoring.Checks;
using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Models;

namespace MiriMex.Monitoring.Example;

/// <summary>
/// Checks each URL of the configuration section <c>Dependencies</c> (Name, Url, Critical) with an
/// HTTP HEAD request and reports the combined result.
/// </summary>
public sealed class ReachabilityHealthDataProvider(IConfiguration configuration, IHttpClientFactory httpClientFactory, ILogger<HttpReachabilityCheck> logger) : IHealthDataProvider
{
    public async Task<PollingHealthResponse> GetHealthAsync()
    {
        // A missing Url passes null to the Uri constructor, which throws, and a missing Critical
        // reads as false. An absent or empty section yields no checks, which the runner reports as
        // Healthy.
        List<HttpReachabilityCheck> dependencies = configuration.GetSection("Dependencies").GetChildren()
            .Select(entry => new HttpReachabilityCheck(
                entry["Name"]!,
                new Uri(entry["Url"]!),
                entry.GetValue<bool>("Critical"),
                httpClientFactory.CreateClient(),
                logger))
            .ToList();

        HealthDependencyReport report = await HealthDependencyRunner.RunAsync(dependencies);
        // Timestamp is not set here, and the endpoint stamps the response at request time anyway.
        return new PollingHealthResponse { Status = report.Status, Dependencies = report.Dependencies.ToList() };
    }
}
