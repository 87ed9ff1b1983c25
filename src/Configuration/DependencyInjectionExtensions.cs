namespace MiriMex.Monitoring.Configuration;

using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Controllers;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// Registers <see cref="HealthPollingController"/> under the configured route prefix
    /// (default <c>/api/health/polling</c>, no authentication).
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The configured route is empty.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// <c>IHealthDataProvider</c> is not registered when the app starts.
    /// </exception>
    public static IServiceCollection AddHealthPolling(this IServiceCollection services, Action<HealthPollingOptions>? configure = null)
    {
        HealthPollingOptions options = new();
        configure?.Invoke(options);

        // Leading and trailing slashes are dropped, so "/api/health/" and "api/health" give the
        // same prefix; null counts as empty.
        string route = (options.Route ?? string.Empty).Trim('/');

        // Checked at registration, before any hosted service or request can see the route.
        if (route.Length == 0)
            throw new ArgumentException("The health polling route must not be empty.", nameof(configure));

        // Prefixes the controller's routes with the configured route.
        services.Configure<MvcOptions>(mvc =>
        {
            // Inserted first so this prefix is applied before conventions registered earlier run.
            mvc.Conventions.Insert(0, new HealthPollingRouteConvention(route));
        });

        // A hosted service checks the provider registration at startup, so a missing
        // registration fails the start instead of failing live requests.
        services.AddHostedService<HealthProviderStartupValidator>();

        return services;
    }
}

public class HealthPollingOptions
{
    /// <summary>Route prefix for all endpoints on this controller, relative to the app root.</summary>
    public const string DefaultRoute = "api/health";

    public string Route { get; set; } = DefaultRoute;
}

/// <summary>
/// Prefixes only the selectors of HealthPollingController; all other controllers keep their routes.
/// </summary>
internal sealed class HealthPollingRouteConvention : IApplicationModelConvention
{
    private readonly AttributeRouteModel _prefix;

    public HealthPollingRouteConvention(string route)
    {
        _prefix = new AttributeRouteModel(new RouteAttribute(route));
    }

    public void Apply(ApplicationModel application)
    {
        foreach (ControllerModel controller in application.Controllers)
        {
            if (controller.ControllerType != typeof(HealthPollingController))
                continue;

            foreach (SelectorModel selector in controller.Selectors)
                selector.AttributeRouteModel = AttributeRouteModel.CombineAttributeRouteModel(_prefix, selector.AttributeRouteModel);
        }
    }
}

internal sealed class HealthProviderStartupValidator(IServiceProvider services) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        using IServiceScope scope = services.CreateScope();

        try
        {
            // Resolved only to prove the registration exists; the instance is discarded with the
            // scope.
            scope.ServiceProvider.GetRequiredService<IHealthDataProvider>();
        }
        catch (InvalidOperationException exception)
        {
            // Rethrown with registration guidance, keeping the resolver's exception as the inner
            // one; the host fails to start.
            throw new InvalidOperationException(
                "IHealthDataProvider could not be resolved for AddHealthPolling(). Register an implementation, for example: " +
                "builder.Services.AddScoped<IHealthDataProvider, YourHealthProviderImplementation>();", exception);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
