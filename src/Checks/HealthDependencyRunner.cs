using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Models;

namespace MiriMex.Monitoring.Checks;

/// <summary>The aggregated result of a dependency run.</summary>
public sealed class HealthDependencyReport
{
    public required string Status { get; init; }
    public required IReadOnlyList<DependencyStatus> Dependencies { get; init; }
}

/// <summary>
/// Runs the dependencies in parallel, each within its own time limit. <c>Unhealthy</c> only when
/// a critical dependency is unhealthy; any other non-healthy result gives <c>Degraded</c>.
/// </summary>
public static class HealthDependencyRunner
{
    public static async Task<HealthDependencyReport> RunAsync(IReadOnlyList<IHealthDependency> dependencies, CancellationToken cancellationToken = default)
    {
        // All checks start at once; result order matches the dependencies list, which
        // CombineStatus relies on by index.
        DependencyStatus[] results = await Task.WhenAll(dependencies.Select(d => RunOneAsync(d, cancellationToken)));
        return new HealthDependencyReport
        {
            Status = CombineStatus(dependencies, results),
            Dependencies = results
        };
    }

    private static async Task<DependencyStatus> RunOneAsync(IHealthDependency dependency, CancellationToken cancellationToken)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each check gets its own deadline linked to the caller's token; either one cancels it.
        limit.CancelAfter(dependency.Timeout);

        try
        {
            // A check that returns null would fail on the next line and be reported as "Check
            // failed".
            DependencyStatus status = await dependency.CheckAsync(limit.Token);
            status.Name = dependency.Name; // the configured name, whatever the check reported
            return status;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only our own per-dependency timeout becomes a status. If the incoming token was
            // cancelled, the exception propagates to the caller.
            return Failed(dependency, "Timed out");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other fault is reported instead of thrown, so one broken check cannot fail the
            // whole run; the caller's cancellation is left to propagate.
            return Failed(dependency, "Check failed");
        }
    }

    private static DependencyStatus Failed(IHealthDependency dependency, string details)
    {
        return new DependencyStatus
        {
            Name = dependency.Name,
            Status = dependency.Critical ? "Unhealthy" : "Degraded",
            Details = details
        };
    }

    private static string CombineStatus(IReadOnlyList<IHealthDependency> dependencies, IReadOnlyList<DependencyStatus> results)
    {
        bool criticalDown = false;
        bool anyDown = false;

        for (int i = 0; i < results.Count; i++)
        {
            if (results[i].Status == "Healthy")
                continue;

            anyDown = true;
            // A critical dependency reporting Degraded, or a non-critical one reporting Unhealthy,
            // only gives Degraded.
            if (dependencies[i].Critical && results[i].Status == "Unhealthy")
                criticalDown = true;
        }

        if (criticalDown) return "Unhealthy";
        if (anyDown) return "Degraded";
        // Also the result for an empty dependency list.
        return "Healthy";
    }
}
