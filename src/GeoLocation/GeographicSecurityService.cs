using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.GeoLocation;

/// <summary>
/// Geographic Security Service for access control and threat analysis
/// </summary>
public class GeographicSecurityService : IOEliteService
{
    private readonly GeoLocationService _geoLocationService;
    private readonly IMemoryCache _cache;
    private readonly ILogger<GeographicSecurityService> _logger;
    private readonly GeographicSecurityConfig _config;

    public GeographicSecurityService(
        GeoLocationService geoLocationService,
        IMemoryCache cache,
        ILogger<GeographicSecurityService> logger,
        IOptions<GeographicSecurityConfig> config)
    {
        _geoLocationService = geoLocationService;
        _cache = cache;
        _logger = logger;
        _config = config.Value;
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Geographic Security service...");

        if (_config.BlockedCountries?.Any() == true)
        {
            _logger.LogInformation("Geographic blocking enabled for {Count} countries: {Countries}",
                _config.BlockedCountries.Count,
                string.Join(", ", _config.BlockedCountries));
        }

        if (_config.AllowedCountries?.Any() == true)
        {
            _logger.LogInformation("Geographic allow-list enabled for {Count} countries: {Countries}",
                _config.AllowedCountries.Count,
                string.Join(", ", _config.AllowedCountries));
        }

        _logger.LogInformation("Geographic Security service initialized successfully");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Check if an IP address is allowed based on geographic rules
    /// </summary>
    public async Task<GeographicAccessResult> CheckAccessAsync(IPAddress ipAddress, string context = null)
    {
        var cacheKey = $"geo_access_{ipAddress}_{context}";

        if (_cache.TryGetValue(cacheKey, out GeographicAccessResult cachedResult))
        {
            return cachedResult;
        }

        try
        {
            // Errors here or in rule evaluation are caught below and never cached, so the next
            // call tries the lookup again.
            var location = await _geoLocationService.GetLocationAsync(ipAddress);
            var result = await EvaluateAccessRulesAsync(ipAddress, location, context);

            // Cache the result to improve performance
            _cache.Set(cacheKey, result, TimeSpan.FromMinutes(30));

            if (!result.IsAllowed)
            {
                _logger.LogWarning(
                    "Geographic access denied for IP {IPAddress} from {Country}: {Reason}",
                    ipAddress, location?.Country ?? "Unknown", result.DenyReason);
            }
            else
            {
                _logger.LogDebug(
                    "Geographic access allowed for IP {IPAddress} from {Country}",
                    ipAddress, location?.Country ?? "Unknown");
            }

            return result;

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking geographic access for IP {IPAddress}", ipAddress);

            // On error, allow access unless strict mode is enabled
            return new GeographicAccessResult
            {
                IsAllowed = !_config.StrictMode,
                Country = "Unknown",
                DenyReason = _config.StrictMode ? "Geographic lookup failed in strict mode" : null,
                RiskLevel = RiskLevel.Medium
            };
        }
    }

    /// <summary>
    /// Evaluate geographic access rules against location data
    /// </summary>
    private async Task<GeographicAccessResult> EvaluateAccessRulesAsync(
        IPAddress ipAddress,
        GeographicLocation location,
        string context)
    {
        // Starts as allowed at Low risk; each rule below either returns early with a denial or
        // only raises flags, so the first matching rule decides the outcome and later rules never
        // run for it.
        var result = new GeographicAccessResult
        {
            Country = location?.Country ?? "Unknown",
            IsAllowed = true,
            RiskLevel = RiskLevel.Low
        };

        // Always allow private and loopback addresses
        if (ipAddress.IsPrivate() || ipAddress.IsLoopback())
        {
            result.IsAllowed = true;
            result.RiskLevel = RiskLevel.None;
            return result;
        }

        // If location lookup failed, apply configuration-based policy
        if (location == null || string.IsNullOrEmpty(location.Country))
        {
            // Strict mode turns a missing or empty country into a denial; otherwise the request
            // passes at Medium risk and no list or context rule is applied, since those all need a
            // country.
            if (_config.StrictMode)
            {
                result.IsAllowed = false;
                result.DenyReason = "Unable to determine geographic location";
                result.RiskLevel = RiskLevel.High;
            }
            else
            {
                result.RiskLevel = RiskLevel.Medium;
            }
            return result;
        }

        // Check against allow-list (takes precedence)
        if (_config.AllowedCountries?.Any() == true)
        {
            // A non-empty allow-list is checked first: a country outside it is denied here, and a
            // country inside it still goes on to the block-list, so listing a country in both ends
            // in a denial from the block-list. An empty list counts as no allow-list.
            if (!_config.AllowedCountries.Contains(location.Country, StringComparer.OrdinalIgnoreCase))
            {
                result.IsAllowed = false;
                result.DenyReason = $"Country {location.Country} not in allowed list";
                result.RiskLevel = RiskLevel.High;
                return result;
            }
        }

        // Check against block-list
        if (_config.BlockedCountries?.Any() == true)
        {
            if (_config.BlockedCountries.Contains(location.Country, StringComparer.OrdinalIgnoreCase))
            {
                result.IsAllowed = false;
                result.DenyReason = $"Country {location.Country} is blocked";
                result.RiskLevel = RiskLevel.High;
                return result;
            }
        }

        // Check for high-risk countries with configurable suspicious traffic handling
        if (_config.HighRiskCountries?.Contains(location.Country, StringComparer.OrdinalIgnoreCase) == true)
        {
            // High risk is set before the mode switch, so Challenge, RateLimit and Allow all
            // return High risk even though access stays allowed.
            result.RiskLevel = RiskLevel.High;

            // Apply configured suspicious traffic mode
            switch (_config.SuspiciousTrafficMode)
            {
                case SuspiciousTrafficMode.Block:
                    result.IsAllowed = false;
                    result.DenyReason = $"Country {location.Country} is classified as high-risk and blocked";
                    _logger.LogWarning("Blocked access from high-risk country {Country} for IP {IP}",
                        location.Country, ipAddress);
                    return result;

                // Challenge and RateLimit only set flags on the result; the decision still allows
                // access, and callers must act on RequiresChallenge or RequiresRateLimit
                // themselves.
                case SuspiciousTrafficMode.Challenge:
                    result.RequiresChallenge = true;
                    result.ChallengeReason = $"Additional verification required for high-risk country {location.Country}";
                    _logger.LogInformation("Challenge required for access from high-risk country {Country} for IP {IP}",
                        location.Country, ipAddress);
                    break;

                case SuspiciousTrafficMode.RateLimit:
                    // Flag the request for enhanced rate limiting
                    result.RequiresRateLimit = true;
                    result.RateLimitReason = $"Rate limiting applied for high-risk country {location.Country}";
                    _logger.LogInformation("Rate limiting applied for access from high-risk country {Country} for IP {IP}",
                        location.Country, ipAddress);
                    break;

                // Any mode value not named above is treated as Allow.
                case SuspiciousTrafficMode.Allow:
                default:
                    _logger.LogInformation("Allowing access from high-risk country {Country} for IP {IP} with additional monitoring",
                        location.Country, ipAddress);
                    break;
            }

            // Respect the BlockHighRiskCountries configuration for backwards compatibility
            if (_config.BlockHighRiskCountries)
            {
                result.IsAllowed = false;
                result.DenyReason = $"Country {location.Country} is classified as high-risk";
                return result;
            }
        }

        // Apply context-specific rules (e.g., different rules for admin access)
        if (!string.IsNullOrEmpty(context))
        {
            // Context rules run only after every country rule has passed. A context denial
            // replaces the whole result, dropping the High risk and flags set above; a context
            // that passes never changes the result returned.
            var contextResult = await ApplyContextSpecificRulesAsync(location, context);
            if (!contextResult.IsAllowed)
            {
                return contextResult;
            }
        }

        return result;
    }

    /// <summary>
    /// Apply context-specific geographic rules
    /// </summary>
    private async Task<GeographicAccessResult> ApplyContextSpecificRulesAsync(
        GeographicLocation location,
        string context)
    {
        var result = new GeographicAccessResult
        {
            Country = location.Country,
            IsAllowed = true,
            RiskLevel = RiskLevel.Low
        };

        // Apply context-aware security policies based on resource access patterns
        switch (context.ToLowerInvariant())
        {
            case "admin":
            case "administration":
                // More restrictive policies for admin access
                if (_config.AdminAllowedCountries?.Any() == true)
                {
                    if (!_config.AdminAllowedCountries.Contains(location.Country, StringComparer.OrdinalIgnoreCase))
                    {
                        result.IsAllowed = false;
                        result.DenyReason = $"Admin access from {location.Country} not permitted";
                        result.RiskLevel = RiskLevel.Critical;
                    }
                }
                break;

            case "api":
            case "api_access":
                // API-specific geographic policies - monitor but don't restrict by default
                result.RiskLevel = RiskLevel.Medium;
                break;

            case "sensitive":
            case "financial":
                // Very restrictive policies for sensitive operations
                if (_config.SensitiveOperationCountries?.Any() == true)
                {
                    if (!_config.SensitiveOperationCountries.Contains(location.Country, StringComparer.OrdinalIgnoreCase))
                    {
                        result.IsAllowed = false;
                        result.DenyReason = $"Sensitive operations from {location.Country} not permitted";
                        result.RiskLevel = RiskLevel.Critical;
                    }
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Analyze threat level based on geographic location
    /// </summary>
    public async Task<GeographicThreatAnalysis> AnalyzeThreatAsync(IPAddress ipAddress)
    {
        var location = await _geoLocationService.GetLocationAsync(ipAddress);
        // Called with no context, so the analysis shares the context-free cache entry and never
        // reflects admin or sensitive rules. The location is looked up separately and may differ
        // from what a cached decision was based on.
        var accessResult = await CheckAccessAsync(ipAddress);

        var analysis = new GeographicThreatAnalysis
        {
            IpAddress = ipAddress.ToString(),
            Location = location,
            RiskLevel = accessResult.RiskLevel,
            IsBlocked = !accessResult.IsAllowed,
            BlockReason = accessResult.DenyReason,
            ThreatIndicators = new List<string>(),
            AnalysisTimestamp = DateTime.UtcNow
        };

        // Analyze country-specific threat indicators
        if (location != null && !string.IsNullOrEmpty(location.Country))
        {
            if (_config.HighRiskCountries?.Contains(location.Country, StringComparer.OrdinalIgnoreCase) == true)
            {
                analysis.ThreatIndicators.Add($"High-risk country: {location.Country}");
            }

            // Indicators come straight from the lists and ignore the allow-list, so a country can
            // be reported as blocked here even when the allow-list already denied it first.
            if (_config.BlockedCountries?.Contains(location.Country, StringComparer.OrdinalIgnoreCase) == true)
            {
                analysis.ThreatIndicators.Add($"Blocked country: {location.Country}");
            }
        }

        // Check for suspicious geographic patterns
        if (location == null)
        {
            analysis.ThreatIndicators.Add("Unable to geolocate IP address");
            analysis.RiskLevel = RiskLevel.Medium;
        }

        return analysis;
    }

    /// <summary>
    /// Get geographic security statistics
    /// </summary>
    public GeographicSecurityStats GetSecurityStats()
    {
        return new GeographicSecurityStats
        {
            BlockedCountriesCount = _config.BlockedCountries?.Count ?? 0,
            AllowedCountriesCount = _config.AllowedCountries?.Count ?? 0,
            HighRiskCountriesCount = _config.HighRiskCountries?.Count ?? 0,
            StrictModeEnabled = _config.StrictMode,
            AdminRestrictionsEnabled = _config.AdminAllowedCountries?.Any() == true
        };
    }
}

/// <summary>
/// Configuration for Geographic Security
/// </summary>
public class GeographicSecurityConfig
{
    /// <summary>
    /// List of countries to block (ISO 3166-1 alpha-2 codes)
    /// </summary>
    public List<string> BlockedCountries { get; set; }

    /// <summary>
    /// List of countries to allow (if set, only these countries are allowed)
    /// </summary>
    public List<string> AllowedCountries { get; set; }

    /// <summary>
    /// List of high-risk countries to monitor closely
    /// </summary>
    public List<string> HighRiskCountries { get; set; }

    /// <summary>
    /// Countries allowed for admin access
    /// </summary>
    public List<string> AdminAllowedCountries { get; set; }

    /// <summary>
    /// Countries allowed for sensitive operations
    /// </summary>
    public List<string> SensitiveOperationCountries { get; set; }

    /// <summary>
    /// Whether to block high-risk countries automatically
    /// </summary>
    public bool BlockHighRiskCountries { get; set; } = false;

    /// <summary>
    /// Strict mode - deny access when geographic lookup fails
    /// </summary>
    public bool StrictMode { get; set; } = false;

    /// <summary>
    /// Enable geographic logging for security analysis
    /// </summary>
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// Database size configuration
    /// </summary>
    public string DatabaseSize { get; set; } = "32MB";

    /// <summary>
    /// How to handle suspicious traffic from high-risk countries
    /// </summary>
    public SuspiciousTrafficMode SuspiciousTrafficMode { get; set; }
}

/// <summary>
/// Result of geographic access check
/// </summary>
public class GeographicAccessResult
{
    /// <summary>
    /// Whether access is allowed
    /// </summary>
    public bool IsAllowed { get; set; }

    /// <summary>
    /// Reason for denial (if not allowed)
    /// </summary>
    public string DenyReason { get; set; }

    /// <summary>
    /// Risk level assessment
    /// </summary>
    public RiskLevel RiskLevel { get; set; }

    /// <summary>
    /// Country code of the requesting IP
    /// </summary>
    public string Country { get; set; } = string.Empty;

    /// <summary>
    /// Additional context information
    /// </summary>
    public Dictionary<string, object> Context { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Whether the request requires additional challenge/verification
    /// </summary>
    public bool RequiresChallenge { get; set; }

    /// <summary>
    /// Reason why a challenge is required
    /// </summary>
    public string ChallengeReason { get; set; }

    /// <summary>
    /// Whether the request should be rate limited
    /// </summary>
    public bool RequiresRateLimit { get; set; }

    /// <summary>
    /// Reason why rate limiting is recommended
    /// </summary>
    public string RateLimitReason { get; set; }
}

/// <summary>
/// Geographic threat analysis result
/// </summary>
public class GeographicThreatAnalysis
{
    /// <summary>
    /// IP address that was analyzed
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// Geographic location of the IP
    /// </summary>
    public GeographicLocation Location { get; set; }

    /// <summary>
    /// Assessed risk level
    /// </summary>
    public RiskLevel RiskLevel { get; set; }

    /// <summary>
    /// Whether access should be blocked based on analysis
    /// </summary>
    public bool IsBlocked { get; set; }

    /// <summary>
    /// Reason for blocking (if applicable)
    /// </summary>
    public string BlockReason { get; set; }

    /// <summary>
    /// Specific threat indicators found
    /// </summary>
    public List<string> ThreatIndicators { get; set; } = new List<string>();

    /// <summary>
    /// When this analysis was performed
    /// </summary>
    public DateTime AnalysisTimestamp { get; set; }
}

/// <summary>
/// Geographic security statistics
/// </summary>
public class GeographicSecurityStats
{
    /// <summary>
    /// Number of blocked countries configured
    /// </summary>
    public int BlockedCountriesCount { get; set; }

    /// <summary>
    /// Number of allowed countries configured
    /// </summary>
    public int AllowedCountriesCount { get; set; }

    /// <summary>
    /// Number of high-risk countries monitored
    /// </summary>
    public int HighRiskCountriesCount { get; set; }

    /// <summary>
    /// Whether strict mode is enabled
    /// </summary>
    public bool StrictModeEnabled { get; set; }

    /// <summary>
    /// Whether admin restrictions are enabled
    /// </summary>
    public bool AdminRestrictionsEnabled { get; set; }
}

/// <summary>
/// Extension methods for IP address validation
/// </summary>
public static class IPAddressExtensions
{
    /// <summary>
    /// Check if IP address is private/internal
    /// </summary>
    public static bool IsPrivate(this IPAddress ipAddress)
    {
        var bytes = ipAddress.GetAddressBytes();

        // IPv4 private ranges
        if (bytes.Length == 4)
        {
            return (bytes[0] == 10) ||
                   (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                   (bytes[0] == 192 && bytes[1] == 168);
        }

        // IPv6 private ranges (simplified)
        if (bytes.Length == 16)
        {
            // Any address that is neither 4 nor 16 bytes long is treated as not private.
            return (bytes[0] == 0xfc || bytes[0] == 0xfd); // fc00::/7
        }

        return false;
    }

    /// <summary>
    /// Check if IP address is loopback
    /// </summary>
    public static bool IsLoopback(this IPAddress ipAddress)
    {
        return IPAddress.IsLoopback(ipAddress);
    }
}
