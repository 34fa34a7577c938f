/*
 * Carries one provider health check outcome: a healthy flag, response time, and an optional error
 * message or metrics.
 */
using System;
using TorroZo.Services.Kortex.Models;

namespace TorroZo.Services.Kortex.MultiCloud;

public class ProviderHealthResult
{
    public bool IsHealthy { get; set; }
    public TimeSpan ResponseTime { get; set; }
    public string? ErrorMessage { get; set; }
    public CloudProviderMetrics? Metrics { get; set; }
}
