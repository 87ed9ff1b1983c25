/*
 * Tests HealthDependencyRunner.RunAsync with fake dependencies whose checks are plain delegates:
 * some report a chosen status after a delay, others wait until their token is cancelled. They pin
 * how statuses combine by criticality, that results keep input order and configured names, how
 * exceptions and per-check timeouts turn into statuses, and that cancellation by the caller
 * propagates instead of becoming a status.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiriMex.Monitoring.Checks;
using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Models;
using Xunit;

namespace MiriMex.Monitoring.Tests;

public class HealthDependencyRunnerTests
{
    /// <summary>
    /// Wraps a delegate as a dependency. The runner hands it a token that it cancels when Timeout
    /// passes, so a check that honours the token can be cut short.
    /// </summary>
    private sealed class FakeDependency(string name, bool critical, Func<CancellationToken, Task<DependencyStatus>> check) : IHealthDependency
    {
        public string Name => name;
        public bool Critical => critical;
        public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);
        public Task<DependencyStatus> CheckAsync(CancellationToken cancellationToken) => check(cancellationToken);
    }

    /// <summary>
    /// The check reports a deliberately different name, so the assertions show that the runner uses
    /// the dependency's own Name.
    /// </summary>
    private static FakeDependency Reporting(string name, bool critical, string status, int delayMs = 0) =>
        new(name, critical, async _ =>
        {
            await Task.Delay(delayMs);
            return new DependencyStatus { Name = "reported by check", Status = status };
        });

    /// <summary>
    /// Never completes unless its token is cancelled, so the outcome depends only on the per-check
    /// timeout, 50 ms by default, or on the caller's token.
    /// </summary>
    private static FakeDependency Stalling(string name, bool critical, int timeoutMs = 50) =>
        new(name, critical, async token =>
        {
            await Task.Delay(System.Threading.Timeout.Infinite, token);
            return new DependencyStatus();
        }) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };

    /// <summary>
    /// Each row pairs db with a Healthy non-critical cache. A critical Unhealthy makes the whole
    /// Unhealthy, a non-critical Unhealthy gives only Degraded, and a critical Degraded stays
    /// Degraded.
    /// </summary>
    [Theory]
    [InlineData(true, "Unhealthy", "Unhealthy")]
    [InlineData(true, "Degraded", "Degraded")]
    [InlineData(false, "Unhealthy", "Degraded")]
    [InlineData(true, "Healthy", "Healthy")]
    public async Task RunAsync_CombinesStatusAndKeepsOrderAndConfiguredNames(bool critical, string status, string expected)
    {
        // The first check finishes last, so the order cannot come from completion.
        HealthDependencyReport report = await HealthDependencyRunner.RunAsync(
            [Reporting("cache", false, "Healthy", delayMs: 50), Reporting("db", critical, status)]);

        Assert.Equal(expected, report.Status);
        Assert.Equal(new[] { "cache", "db" }, report.Dependencies.Select(d => d.Name));
        Assert.Equal(status, report.Dependencies[1].Status);
        // An empty dependency list reports Healthy.
        Assert.Equal("Healthy", (await HealthDependencyRunner.RunAsync([])).Status);
    }

    [Fact]
    public async Task RunAsync_FailingAndStalledChecks_BecomeStatusesByCriticality()
    {
        // The delegate throws when it is invoked, before any task exists, so this also covers a
        // check that fails outside its returned task.
        FakeDependency throwing = new("queue", false, _ => throw new InvalidOperationException());

        HealthDependencyReport report = await HealthDependencyRunner.RunAsync(
            [throwing, Stalling("db", critical: true), Stalling("mail", critical: false)]);

        // The critical timeout alone makes the whole Unhealthy. The non-critical failure and
        // timeout each count as Degraded, with details telling them apart.
        Assert.Equal("Unhealthy", report.Status);
        Assert.Equal(
            new (string, string?)[] { ("Degraded", "Check failed"), ("Unhealthy", "Timed out"), ("Degraded", "Timed out") },
            report.Dependencies.Select(d => (d.Status, d.Details)));
    }

    [Fact]
    public async Task RunAsync_CallerCancels_Propagates()
    {
        using CancellationTokenSource caller = new(TimeSpan.FromMilliseconds(50));

        // The caller's token fires after 50 ms, long before the 30 s per-check timeout, so the
        // exception can only come from the caller's cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => HealthDependencyRunner.RunAsync([Stalling("db", critical: true, timeoutMs: 30_000)], caller.Token));
    }
}
