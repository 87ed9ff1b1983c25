/*
 * Hosts a web app that serves the library's health polling controller, with dependency
 * reachability as the health source and polling options bound from the HealthPolling configuration
 * section.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Monitoring.Configuration;
using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Example;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddHttpClient();
builder.Services.AddScoped<IHealthDataProvider, ReachabilityHealthDataProvider>();
// A provider must also be registered, as the one above is, because the endpoint tests show that
// starting without an IHealthDataProvider fails.
builder.Services.AddHealthPolling(o => builder.Configuration.GetSection("HealthPolling").Bind(o));

WebApplication app = builder.Build();
app.MapControllers();
app.Run();
