/*
 * Health states for monitored targets. Unknown has the value 0, so an unset field or
 * default(HealthStatus) reads as Unknown rather than Healthy.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Services;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.Monitoring;
using TorroZo.Services.Kortex.Proxy;

namespace TorroZo.Services.Kortex.Monitoring;

public enum HealthStatus
{
    Unknown,
    Healthy,
    Degraded,
    Unhealthy
}
