using System;
using System.Threading;
using System.Threading.Tasks;
using MiriMex.Monitoring.Models;

namespace MiriMex.Monitoring.Contracts;

/// <summary>
/// A single check of one of the application's dependencies.
/// </summary>
public interface IHealthDependency
{
    /// <summary>The name the dashboard is grouped by.</summary>
    string Name { get; }

    /// <summary>Whether a failure of this dependency makes the whole report unhealthy.</summary>
    bool Critical { get; }

    /// <summary>The check's time limit; separate from the caller's token so one stalled dependency is answered in time.</summary>
    TimeSpan Timeout => TimeSpan.FromSeconds(5);

    /// <summary>Returns the state of the dependency.</summary>
    Task<DependencyStatus> CheckAsync(CancellationToken cancellationToken);
}
