/*
 * Writes four Grafana dashboard definitions as indented JSON files into a machine-wide folder. It
 * can also read them back, or emit a file-provider provisioning document that points Grafana at
 * that folder. InitializeAsync creates the folder and runs the four private generators in
 * sequence; each builds an anonymous object tree, serializes it and overwrites its fixed file
 * name. GetDashboardConfigurationsAsync regenerates only when the folder is absent, then returns
 * every JSON file found there. The only shared state is the folder path fixed in the constructor,
 * so all three public methods use the same location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Services;

namespace TorroZo.Services.Kortex.Metrics;

/// <summary>
/// Grafana dashboard automation service for Kortex CDN monitoring
/// Creates pre-configured dashboards for metrics visualization
/// </summary>
public class GrafanaDashboardService : IOEliteService
{
    private readonly ILogger<GrafanaDashboardService> _logger;
    private readonly string _dashboardsPath;

    public GrafanaDashboardService(ILogger<GrafanaDashboardService> logger)
    {
        _logger = logger;
        // Resolved once per instance from the common application data folder, which is
        // machine-wide rather than per-user. Every instance on a host therefore shares the same
        // dashboard files, and writing there may need elevated rights depending on the OS.
        _dashboardsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorroZo", "Kortex", "Dashboards");
    }

    /// <summary>
    /// Initialize Grafana dashboards
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Grafana Dashboard service...");

        try
        {
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // exists, so repeated initialization is harmless. It must run before the generators
            // because File.WriteAllTextAsync does not create directories.
            Directory.CreateDirectory(_dashboardsPath);
            
            // The generators run one after another. If one throws, the later files are not
            // written, the error is logged and rethrown, and files already written stay on disk.
            await GenerateKortexOverviewDashboardAsync();
            await GenerateCdnMonitoringDashboardAsync();
            await GenerateSecurityDashboardAsync();
            await GeneratePerformanceDashboardAsync();
            
            _logger.LogInformation("Grafana Dashboard service initialized. Dashboards saved to: {Path}", _dashboardsPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Grafana Dashboard service");
            // Rethrown after logging so that callers, including GetDashboardConfigurationsAsync,
            // see the failure instead of continuing.
            throw;
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Generate main Kortex overview dashboard
    /// </summary>
    private async Task GenerateKortexOverviewDashboardAsync()
    {
        // The outer dashboard property wraps the definition. id is written as an explicit JSON
        // null because System.Text.Json writes null properties by default.
        var dashboard = new
        {
            dashboard = new
            {
                id = (int?)null,
                title = "TorroZo Kortex - System Overview",
                tags = new[] { "kortex", "overview" },
                timezone = "UTC",
                panels = new object[]
                {
                    new
                    {
                        // Each generator restarts panel ids at 1, so ids are unique only within
                        // one dashboard. gridPos uses Grafana's 24-column grid: w = 12 is half
                        // width, so panels at x = 0 and x = 12 sit side by side, and y = 8 starts
                        // the row below panels of height 8.
                        id = 1,
                        title = "Request Rate",
                        type = "stat",
                        targets = new[]
                        {
                            new
                            {
                                // PromQL per-second rate of the counter, averaged over a 5 minute
                                // window. The legend strings are plain, non-interpolated C#
                                // literals, so the doubled braces reach Grafana unchanged as its
                                // label templates. service and method match the tags RecordRequest
                                // in OpenTelemetryService puts on kortex_requests_total.
                                expr = "rate(kortex_requests_total[5m])",
                                legendFormat = "{{service}} - {{method}}"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 0, y = 0 }
                    },
                    new
                    {
                        id = 2,
                        title = "Error Rate",
                        type = "stat",
                        targets = new[]
                        {
                            new
                            {
                                expr = "rate(kortex_errors_total[5m])",
                                legendFormat = "{{service}} - {{error_type}}"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 12, y = 0 }
                    },
                    new
                    {
                        id = 3,
                        title = "Active Connections",
                        type = "graph",
                        targets = new[]
                        {
                            new
                            {
                                // A gauge is plotted as is, without rate(). {{type}} matches the
                                // connection-type tag emitted by the observable gauge in
                                // OpenTelemetryService, giving one series per type, including
                                // total.
                                expr = "kortex_active_connections",
                                legendFormat = "{{service}} - {{type}}"
                            }
                        },
                        gridPos = new { h = 8, w = 24, x = 0, y = 8 }
                    },
                    new
                    {
                        id = 4,
                        title = "Response Time Distribution",
                        type = "heatmap",
                        targets = new[]
                        {
                            new
                            {
                                // Per-bucket rates feed the heatmap. {{le}} is each bucket's
                                // upper-bound label, so each heatmap row is one bucket.
                                expr = "rate(kortex_request_duration_seconds_bucket[5m])",
                                legendFormat = "{{le}}"
                            }
                        },
                        gridPos = new { h = 8, w = 24, x = 0, y = 16 }
                    }
                },
                time = new { from = "now-1h", to = "now" },
                refresh = "30s"
            }
        };

        // No naming policy is set, so property names are written exactly as declared, which is why
        // they are spelled in Grafana's camelCase. Elements of the object[] panel array are
        // serialized by their runtime type, so all panel fields appear.
        var json = JsonSerializer.Serialize(dashboard, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites any existing file of the same name, so hand edits to it are lost on the next
        // initialization.
        await File.WriteAllTextAsync(Path.Combine(_dashboardsPath, "kortex-overview.json"), json);
    }

    /// <summary>
    /// Generate CDN-specific monitoring dashboard
    /// </summary>
    private async Task GenerateCdnMonitoringDashboardAsync()
    {
        var dashboard = new
        {
            dashboard = new
            {
                id = (int?)null,
                title = "TorroZo Kortex - CDN Monitoring",
                tags = new[] { "kortex", "cdn" },
                timezone = "UTC",
                panels = new object[]
                {
                    new
                    {
                        id = 1,
                        title = "CDN Edge Server Health",
                        type = "stat",
                        targets = new[]
                        {
                            new
                            {
                                // Not wrapped in rate(), so each server shows its latest value.
                                // For example, a server edge1 in region eu gets the legend edge1
                                // (eu).
                                expr = "kortex_cdn_edge_server_health",
                                legendFormat = "{{server}} ({{region}})"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 0, y = 0 }
                    },
                    new
                    {
                        id = 2,
                        title = "CDN Failover Operations",
                        type = "graph",
                        targets = new[]
                        {
                            new
                            {
                                expr = "rate(kortex_cdn_failover_duration_seconds_count[5m])",
                                legendFormat = "{{source_server}} → {{target_server}}"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 12, y = 0 }
                    },
                    new
                    {
                        id = 3,
                        title = "CDN Request Distribution",
                        type = "pie",
                        targets = new[]
                        {
                            new
                            {
                                // sum by (region) collapses all other labels, leaving one pie
                                // slice per region. This matches the region tag RecordCdnRequest
                                // adds.
                                expr = "sum by (region) (rate(kortex_cdn_requests_total[5m]))",
                                legendFormat = "{{region}}"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 0, y = 8 }
                    },
                    new
                    {
                        id = 4,
                        title = "CDN Failover Duration",
                        type = "histogram",
                        targets = new[]
                        {
                            new
                            {
                                // histogram_quantile(0.95, ...) estimates, from the bucket rates,
                                // the duration below which 95% of failovers in the last 5 minutes
                                // fell. It interpolates inside a bucket, so the value is an
                                // estimate bounded by bucket edges.
                                expr = "histogram_quantile(0.95, rate(kortex_cdn_failover_duration_seconds_bucket[5m]))",
                                legendFormat = "95th percentile"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 12, y = 8 }
                    }
                },
                time = new { from = "now-6h", to = "now" },
                refresh = "10s"
            }
        };

        var json = JsonSerializer.Serialize(dashboard, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(_dashboardsPath, "kortex-cdn.json"), json);
    }

    /// <summary>
    /// Generate security monitoring dashboard
    /// </summary>
    private async Task GenerateSecurityDashboardAsync()
    {
        var dashboard = new
        {
            dashboard = new
            {
                id = (int?)null,
                title = "TorroZo Kortex - Security Monitoring",
                tags = new[] { "kortex", "security" },
                timezone = "UTC",
                panels = new object[]
                {
                    new
                    {
                        id = 1,
                        title = "Security Events",
                        type = "graph",
                        targets = new[]
                        {
                            new
                            {
                                expr = "rate(kortex_security_events_total[5m])",
                                legendFormat = "{{event_type}} - {{severity}}"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 0, y = 0 }
                    },
                    new
                    {
                        id = 2,
                        title = "Certificate Expiry Status",
                        type = "table",
                        targets = new[]
                        {
                            new
                            {
                                // A PromQL comparison filters rather than returning booleans: only
                                // series with a value below 30 remain. The table therefore lists
                                // only those certificates and is empty when none qualify.
                                expr = "kortex_certificate_expiry_days < 30",
                                legendFormat = "{{domain}} ({{certificate_type}})"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 12, y = 0 }
                    },
                    new
                    {
                        id = 3,
                        title = "DNS Security Events",
                        type = "stat",
                        targets = new[]
                        {
                            new
                            {
                                // The escaped quotes produce status!="success", a negative label
                                // match, so every non-success status is counted. sum() then merges
                                // them into the single number the stat panel shows.
                                expr = "sum(rate(kortex_dns_requests_total{status!=\"success\"}[5m]))",
                                legendFormat = "Failed DNS Queries"
                            }
                        },
                        gridPos = new { h = 8, w = 24, x = 0, y = 8 }
                    }
                },
                time = new { from = "now-24h", to = "now" },
                refresh = "1m"
            }
        };

        var json = JsonSerializer.Serialize(dashboard, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(_dashboardsPath, "kortex-security.json"), json);
    }

    /// <summary>
    /// Generate performance monitoring dashboard
    /// </summary>
    private async Task GeneratePerformanceDashboardAsync()
    {
        var dashboard = new
        {
            dashboard = new
            {
                id = (int?)null,
                title = "TorroZo Kortex - Performance Monitoring",
                tags = new[] { "kortex", "performance" },
                timezone = "UTC",
                panels = new object[]
                {
                    new
                    {
                        id = 1,
                        title = "CPU Usage",
                        type = "graph",
                        targets = new[]
                        {
                            new
                            {
                                // If this series is cumulative CPU time in seconds, rate() gives
                                // CPU seconds used per second. For example, 0.5 means half of one
                                // core on average over 5 minutes.
                                expr = "rate(kortex_system_load{load_type=\"cpu_time_total\"}[5m])",
                                legendFormat = "CPU Usage"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 0, y = 0 }
                    },
                    new
                    {
                        id = 2,
                        title = "Memory Usage",
                        type = "graph",
                        targets = new[]
                        {
                            new
                            {
                                expr = "kortex_memory_usage_bytes",
                                legendFormat = "{{memory_type}}"
                            }
                        },
                        gridPos = new { h = 8, w = 12, x = 12, y = 0 }
                    },
                    new
                    {
                        id = 3,
                        title = "Request Latency",
                        type = "graph",
                        targets = new[]
                        {
                            new
                            {
                                // Three targets on one panel draw the 50th, 95th and 99th
                                // percentiles as separate lines from the same bucket rates. Values
                                // are in seconds, matching the histogram OpenTelemetryService
                                // records after dividing milliseconds by 1000.
                                expr = "histogram_quantile(0.50, rate(kortex_request_duration_seconds_bucket[5m]))",
                                legendFormat = "50th percentile"
                            },
                            new
                            {
                                expr = "histogram_quantile(0.95, rate(kortex_request_duration_seconds_bucket[5m]))",
                                legendFormat = "95th percentile"
                            },
                            new
                            {
                                expr = "histogram_quantile(0.99, rate(kortex_request_duration_seconds_bucket[5m]))",
                                legendFormat = "99th percentile"
                            }
                        },
                        gridPos = new { h = 8, w = 24, x = 0, y = 8 }
                    }
                },
                time = new { from = "now-2h", to = "now" },
                refresh = "15s"
            }
        };

        var json = JsonSerializer.Serialize(dashboard, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(_dashboardsPath, "kortex-performance.json"), json);
    }

    /// <summary>
    /// Get the generated dashboard configurations, keyed by dashboard name
    /// </summary>
    public async Task<Dictionary<string, string>> GetDashboardConfigurationsAsync()
    {
        var dashboards = new Dictionary<string, string>();
        
        // Regenerates only when the folder itself is missing. An existing but empty folder yields
        // an empty dictionary, and deleted dashboard files are not restored here.
        if (!Directory.Exists(_dashboardsPath))
            await InitializeAsync();

        // Returns every .json file in the folder, not only the four generated ones. File order
        // follows the file system and is not guaranteed.
        var dashboardFiles = Directory.GetFiles(_dashboardsPath, "*.json");
        
        foreach (var file in dashboardFiles)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var content = await File.ReadAllTextAsync(file);
            // Keyed by file name without extension, so kortex-cdn.json becomes kortex-cdn. The
            // value is the raw JSON text, not parsed.
            dashboards[name] = content;
        }
        
        return dashboards;
    }

    /// <summary>
    /// Export dashboard provisioning configuration for Grafana
    /// </summary>
    public async Task ExportProvisioningConfigAsync(string outputPath)
    {
        // Builds one provider of type file whose options.path is this service's local dashboards
        // folder. Grafana must therefore be able to read that same path on its host.
        var provisioning = new
        {
            apiVersion = 1,
            providers = new[]
            {
                new
                {
                    name = "TorroZo Kortex Dashboards",
                    type = "file",
                    disableDeletion = false,
                    allowUiUpdates = true,
                    options = new
                    {
                        path = _dashboardsPath
                    }
                }
            }
        };

        var json = JsonSerializer.Serialize(provisioning, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites outputPath. Its directory is not created here, so a missing directory makes
        // WriteAllTextAsync throw and the log line below is skipped.
        await File.WriteAllTextAsync(outputPath, json);
        
        _logger.LogInformation("Grafana provisioning configuration exported to: {Path}", outputPath);
    }
}
