using System.Threading.Tasks;
using MiriMex.Monitoring.Models;

namespace MiriMex.Monitoring.Contracts;

/// <summary>
/// Implemented by the host application; AddHealthPolling fails startup if none is registered.
/// </summary>
public interface IHealthDataProvider
{
    /// <summary>
    /// Returns health data for the polling endpoint.
    /// The consuming application assembles the response.
    /// </summary>
    Task<PollingHealthResponse> GetHealthAsync();
}
