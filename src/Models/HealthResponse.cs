/*
 * Plain data shapes for the polling response and per-dependency results. New instances default to
 * Healthy, their creation time in UTC and an empty dependency list.
 */
using System;
using System.Collections.Generic;

namespace MiriMex.Monitoring.Models;

public class PollingHealthResponse
{
    public string Status { get; set; } = "Healthy";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public List<DependencyStatus> Dependencies { get; set; } = new();
    public double ResponseTime { get; set; }
    public string? Version { get; set; }
    public string? Message { get; set; }
}

public class DependencyStatus
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = "Healthy";
    public string? Details { get; set; }
}
