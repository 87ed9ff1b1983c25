/*
 * Serves the polling endpoint: it asks the health provider for data, stamps the response with the
 * current UTC time and returns it with status 200. A provider exception is logged and replaced by
 * an Unhealthy response with an empty dependency list and the elapsed milliseconds, still with
 * 200.
 */
namespace MiriMex.Monitoring.Controllers;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using MiriMex.Monitoring.Contracts;
using MiriMex.Monitoring.Models;

[ApiController]
[AllowAnonymous]
public class HealthPollingController(IHealthDataProvider healthDataProvider, ILogger<HealthPollingController> logger) : ControllerBase
{
    [HttpGet("polling")]
    [ProducesResponseType(typeof(PollingHealthResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<PollingHealthResponse>> GetHealth()
    {
        // Taken before the provider call so the failure path can report how long the attempt took.
        var startTime = DateTime.UtcNow;

        try
        {
            var response = await healthDataProvider.GetHealthAsync();
            // Overwrites whatever time the provider set.
            response.Timestamp = DateTime.UtcNow;

            return Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Health provider failed while handling GET /api/health/polling");

            var response = new PollingHealthResponse
            {
                Status = "Unhealthy",
                ResponseTime = (DateTime.UtcNow - startTime).TotalMilliseconds,
                Timestamp = DateTime.UtcNow,
                Message = "Health check operation failed",
                Dependencies = new List<DependencyStatus>()
            };

            // Return Ok() to ensure dashboard can render the response
            return Ok(response);
        }
    }
}
