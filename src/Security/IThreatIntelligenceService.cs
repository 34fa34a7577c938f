/*
 * Declares a reputation service for IP addresses and domains that also accepts threat reports. As
 * an IHostedService, it is started and stopped by the host along with the application. ThreatLevel
 * ranks severity upward from None at 0.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using TorroZo.Services.Kortex.Configuration;
using System.Text.Json;
using System.IO.Compression;

namespace TorroZo.Services.Kortex.Security;

public interface IThreatIntelligenceService : IOEliteService, IHostedService
{
    Task InitializeAsync();
    Task<IpReputationResult> GetIpReputationAsync(IPAddress ipAddress);
    Task<DomainReputationResult> GetDomainReputationAsync(string domain);
    Task ReportThreatAsync(ThreatReport report);
}

public enum ThreatLevel
{
    None,
    Low,
    Medium,
    High,
    Critical
}
