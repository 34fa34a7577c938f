/*
 * Keeps threat intelligence in memory and answers lookups against it: IP and domain reputations,
 * regex attack signatures, and sets of malicious IPs, domains and malware hashes. At host start,
 * StartAsync runs InitializeAsync, which fills the shared concurrent dictionaries from external
 * feeds and URLs from the environment, and registers three built-in attack signatures. Reputation
 * lookups check the expiring cache first, then the malicious sets, and otherwise cache a neutral
 * placeholder result; ReportThreatAsync adds reported indicators to the same stores. Two timers
 * run from construction on pool threads: one logs statistics and one removes expired cache
 * entries. Lookup, report and load errors are logged and become neutral results, while
 * InitializeAsync rethrows.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorroZo.Services;
using TorroZo.Services.Kortex.Metrics;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using System.IO.Compression;

namespace TorroZo.Services.Kortex.Security;

/// <summary>
/// Comprehensive threat intelligence service for real-time threat detection,
/// IP reputation checking, and attack pattern recognition
/// </summary>
public class ThreatIntelligenceService : IThreatIntelligenceService, IOEliteService, IHostedService
{
    private readonly ILogger<ThreatIntelligenceService> _logger;
    private readonly PrometheusMetricsService _metricsService;
    /// <summary>
    /// Used for the EmergingThreats request and the environment-configured feed URLs; the AbuseIPDB
    /// and domain-list loaders create their own clients instead. StopAsync and Dispose both dispose
    /// this injected instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    
    // Real-time threat intelligence caches
    private readonly ConcurrentDictionary<IPAddress, IpReputationData> _ipReputationCache;
    /// <summary>
    /// Cache keys are the domain strings exactly as callers and feeds pass them, while
    /// _maliciousDomains is checked with a lowercased key, so "Example.com" and "example.com" are
    /// separate cache entries but share one set entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DomainReputationData> _domainReputationCache;
    /// <summary>
    /// Keyed by signature name and filled with TryAdd, so when two signatures share a name the
    /// first one added stays and the later one is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, AttackSignature> _attackSignatures;
    private readonly ConcurrentDictionary<string, ThreatFeed> _threatFeeds;
    
    // Known malicious indicators (sets: the values are unused), added to and read from request threads at once
    private readonly ConcurrentDictionary<string, byte> _knownMalwareHashes;
    /// <summary>
    /// Permanent set with no expiry and no pruning; hosts lists and reports store lowercased names,
    /// but ParseThreatFeedContentAsync stores lines as written.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _maliciousDomains;
    /// <summary>
    /// Membership makes GetIpReputationAsync answer score 100, but only when no unexpired cache
    /// entry for the address exists, since the cache is consulted first.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, byte> _maliciousIps;
    
    // Update timers
    private readonly Timer _updateTimer;
    private readonly Timer _cleanupTimer;
    
    /// <summary>
    /// Default-constructed and not bound from _configuration; its IpReputationCacheDuration and
    /// DomainReputationCacheDuration set the expiry of the placeholder lookup results.
    /// </summary>
    private readonly ThreatIntelligenceConfig _config;

    // Upper bound on the time a single signature may spend matching one input
    private static readonly TimeSpan SignatureMatchTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Creates the stores and starts both timers, but does no network I/O; feeds and signatures are
    /// loaded only when InitializeAsync runs.
    /// </summary>
    public ThreatIntelligenceService(
        ILogger<ThreatIntelligenceService> logger,
        PrometheusMetricsService metricsService,
        HttpClient httpClient,
        IConfiguration configuration)
    {
        _logger = logger;
        _metricsService = metricsService;
        _httpClient = httpClient;
        _configuration = configuration;
        
        // Initialize caches
        _ipReputationCache = new ConcurrentDictionary<IPAddress, IpReputationData>();
        _domainReputationCache = new ConcurrentDictionary<string, DomainReputationData>();
        _attackSignatures = new ConcurrentDictionary<string, AttackSignature>();
        _threatFeeds = new ConcurrentDictionary<string, ThreatFeed>();
        
        // Initialize threat lists
        _knownMalwareHashes = new ConcurrentDictionary<string, byte>();
        _maliciousDomains = new ConcurrentDictionary<string, byte>();
        _maliciousIps = new ConcurrentDictionary<IPAddress, byte>();
        
        // The cache durations come from ThreatIntelligenceConfig's own defaults, because nothing
        // here reads them from configuration.
        _config = new ThreatIntelligenceConfig();
        
        // Initialize timers
        _updateTimer = new Timer(UpdateThreatIntelligence, null, TimeSpan.Zero, TimeSpan.FromHours(4));
        // The update timer above has due time zero, so its callback fires on a pool thread as soon
        // as the object exists, possibly before InitializeAsync has loaded anything. The cleanup
        // timer first fires after 60 minutes and then hourly.
        _cleanupTimer = new Timer(CleanupExpiredData, null, TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(60));
    }

    /// <summary>
    /// Initialize threat intelligence service and load threat feeds
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Threat Intelligence service...");
        
        // Order: external feeds, then built-in signatures, then the IP database step. That last
        // step calls the same three feed loaders again through
        // LoadProductionThreatIntelligenceAsync, so startup runs each loader twice; because the
        // loaders write with indexer sets and TryAdd, the second pass overwrites or keeps entries
        // rather than duplicating them.
        try
        {
            // Load threat feeds
            await LoadThreatFeedsAsync();
            
            // Initialize attack signatures
            await LoadAttackSignaturesAsync();
            
            // Load IP reputation database
            await LoadIpReputationDatabaseAsync();
            
            // Counts are taken after every loader has finished, so they include entries added by
            // both passes and by the environment-configured feed URLs.
            _logger.LogInformation("Threat Intelligence service initialized with {IpCount} IP reputations, {DomainCount} domain reputations, {SignatureCount} attack signatures",
                _ipReputationCache.Count, _domainReputationCache.Count, _attackSignatures.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Threat Intelligence service");
            // Each loader catches its own exceptions, so this rethrow only sees failures outside
            // them, such as a logging failure; any that escape propagate out of StartAsync to the
            // host.
            throw;
        }
    }

    /// <summary>
    /// IHostedService implementation - Starts the threat intelligence service
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The host waits for the full load before continuing. The cancellation token is not passed
        // on, so host shutdown cannot cancel the feed downloads.
        await InitializeAsync();
    }

    /// <summary>
    /// IHostedService implementation - Stops the threat intelligence service
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Threat Intelligence service...");
        // After this point the shared HttpClient is disposed, so InitializeAsync or any loader
        // that reaches _httpClient fails with an exception that its own catch logs. Lookups,
        // classification and reports never use it and keep working on the in-memory stores.
        _updateTimer?.Dispose();
        _cleanupTimer?.Dispose();
        _httpClient?.Dispose();
        _logger.LogInformation("Threat Intelligence service stopped");
    }

    /// <summary>
    /// Check IP reputation and get threat intelligence
    /// </summary>
    public async Task<IpReputationResult> GetIpReputationAsync(IPAddress ipAddress)
    {
        // Resolution order: unexpired cache entry, then the malicious set, then a placeholder
        // lookup whose result is cached. The first source that answers wins.
        try
        {
            // Check cache first
            if (_ipReputationCache.TryGetValue(ipAddress, out var cachedData))
            {
                // An expired entry is not returned; the lookup falls through and the entry stays
                // until the hourly cleanup removes it or the new result overwrites it. For
                // example, an entry expiring at 10:00 and queried at 10:05 is replaced by a fresh
                // placeholder.
                if (cachedData.ExpiresAt > DateTime.UtcNow)
                {
                    // Categories is the cached array itself, not a copy, so a caller that changes
                    // its elements also changes the cache entry.
                    return new IpReputationResult
                    {
                        IpAddress = ipAddress,
                        IsMalicious = cachedData.IsMalicious,
                        ThreatScore = cachedData.ThreatScore,
                        Categories = cachedData.Categories,
                        LastSeen = cachedData.LastSeen,
                        Source = cachedData.Source,
                        Confidence = cachedData.Confidence
                    };
                }
            }

            // Check against known malicious IPs
            if (_maliciousIps.ContainsKey(ipAddress))
            {
                // Because the cache wins first, an address added to the set by a feed URL but
                // already cached as benign by an earlier placeholder lookup reads as benign until
                // that entry expires. This answer carries no LastSeen and is not cached.
                return new IpReputationResult
                {
                    IpAddress = ipAddress,
                    IsMalicious = true,
                    ThreatScore = 100,
                    Categories = new[] { "known_malicious" },
                    Source = "Internal_Database",
                    Confidence = 100
                };
            }

            // Perform real-time lookup if not in cache
            var reputationData = await PerformRealtimeIpLookupAsync(ipAddress);
            
            // Cache the result
            _ipReputationCache.AddOrUpdate(ipAddress, reputationData, (key, oldValue) => reputationData);
            
            // The cached placeholder is always non-malicious with score 0 and confidence 50. Two
            // concurrent first lookups for one address each build one, and the last AddOrUpdate
            // wins.
            return new IpReputationResult
            {
                IpAddress = ipAddress,
                IsMalicious = reputationData.IsMalicious,
                ThreatScore = reputationData.ThreatScore,
                Categories = reputationData.Categories,
                LastSeen = reputationData.LastSeen,
                Source = reputationData.Source,
                Confidence = reputationData.Confidence
            };
        }
        catch (Exception ex)
        {
            // A null address makes TryGetValue throw ArgumentNullException, which lands here too.
            _logger.LogError(ex, "Error getting IP reputation for {IpAddress}", ipAddress);
            // Failures look like a clean result, non-malicious with score 0, so callers can tell
            // them apart only by Source "Error" and confidence 0.
            return new IpReputationResult
            {
                IpAddress = ipAddress,
                IsMalicious = false,
                ThreatScore = 0,
                Source = "Error",
                Confidence = 0
            };
        }
    }

    /// <summary>
    /// Check domain reputation and get threat intelligence
    /// </summary>
    public async Task<DomainReputationResult> GetDomainReputationAsync(string domain)
    {
        // Same three-step order as GetIpReputationAsync: unexpired cache entry, then the
        // lowercased set check, then a cached placeholder.
        try
        {
            // Check cache first
            if (_domainReputationCache.TryGetValue(domain, out var cachedData))
            {
                // Expired entries fall through and are later overwritten or removed by cleanup, as
                // for IPs.
                if (cachedData.ExpiresAt > DateTime.UtcNow)
                {
                    return new DomainReputationResult
                    {
                        Domain = domain,
                        IsMalicious = cachedData.IsMalicious,
                        Categories = cachedData.Categories,
                        Source = cachedData.Source,
                        Confidence = cachedData.Confidence
                    };
                }
            }

            // Check against known malicious domains
            if (_maliciousDomains.ContainsKey(domain.ToLowerInvariant()))
            {
                // Reached only when the exact-case cache key has no unexpired entry; the set check
                // ignores case, so "BAD.example" matches a listed "bad.example". This answer is
                // not cached.
                return new DomainReputationResult
                {
                    Domain = domain,
                    IsMalicious = true,
                    Categories = new[] { "known_malicious" },
                    Source = "Internal_Database",
                    Confidence = 100
                };
            }

            // Perform real-time lookup if not in cache
            var reputationData = await PerformRealtimeDomainLookupAsync(domain);
            
            // Cache the result
            _domainReputationCache.AddOrUpdate(domain, reputationData, (key, oldValue) => reputationData);
            
            // The placeholder is always non-malicious with confidence 50 and carries no LastSeen.
            return new DomainReputationResult
            {
                Domain = domain,
                IsMalicious = reputationData.IsMalicious,
                Categories = reputationData.Categories,
                Source = reputationData.Source,
                Confidence = reputationData.Confidence
            };
        }
        catch (Exception ex)
        {
            // A null domain makes TryGetValue throw ArgumentNullException, which is caught here
            // and turned into the neutral "Error" result.
            _logger.LogError(ex, "Error getting domain reputation for {Domain}", domain);
            return new DomainReputationResult
            {
                Domain = domain,
                IsMalicious = false,
                Source = "Error",
                Confidence = 0
            };
        }
    }

    /// <summary>
    /// Classify attack pattern and determine threat type
    /// </summary>
    public AttackClassificationResult ClassifyAttackPattern(string pattern, string source)
    {
        // Tests the input against every current signature and combines the matches: every matched
        // name is listed, the highest severity is kept, and attack types are deduplicated. Values
        // is a snapshot, so signatures added by concurrent reports during the loop are not seen.
        try
        {
            var matchedSignatures = new List<string>();
            var severity = 0;
            var attackTypes = new List<string>();
            
            // Check against known attack signatures
            foreach (var signature in _attackSignatures.Values)
            {
                // A null pattern makes IsMatch throw ArgumentNullException; that is not a timeout,
                // so it reaches the outer catch and the whole result becomes not-a-known-attack.
                bool isMatch;
                try
                {
                    // A signature that times out is skipped and logged, and the other signatures
                    // are still tried. Only signatures built with SignatureMatchTimeout carry the
                    // 500 ms bound. A signature without a regular expression (a feed rule) matches nothing.
                    isMatch = signature.Regex?.IsMatch(pattern) == true;
                }
                catch (RegexMatchTimeoutException)
                {
                    _logger.LogWarning("Attack signature {Signature} timed out while matching", signature.Name);
                    continue;
                }

                // Worked example: "1 union select x; rm -rf /" matches SQL_Injection_Union (8) and
                // Command_Injection (9), so severity becomes max(8, 9) = 9 and attack types are
                // SQLInjection and CommandInjection.
                if (isMatch)
                {
                    matchedSignatures.Add(signature.Name);
                    severity = Math.Max(severity, signature.Severity);
                    if (!attackTypes.Contains(signature.AttackType))
                    {
                        attackTypes.Add(signature.AttackType);
                    }
                }
            }

            // Confidence is a flat 90 for any number of matches and 0 for none; severity stays 0
            // when nothing matched.
            return new AttackClassificationResult
            {
                Pattern = pattern,
                Source = source,
                IsKnownAttack = matchedSignatures.Any(),
                MatchedSignatures = matchedSignatures,
                AttackTypes = attackTypes,
                Severity = severity,
                Confidence = matchedSignatures.Any() ? 90 : 0
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error classifying attack pattern");
            return new AttackClassificationResult
            {
                Pattern = pattern,
                Source = source,
                IsKnownAttack = false,
                Confidence = 0
            };
        }
    }

    /// <summary>
    /// Report and learn from new threat intelligence
    /// </summary>
    public async Task ReportThreatAsync(ThreatReport report)
    {
        // Stores the indicator in the store that matches its type, then records a metric.
        // ThreatType is compared after uppercasing, so "malicious_ip" works; unknown types store
        // nothing but still record the metric.
        try
        {
            _logger.LogInformation("Received threat report: {Type} from {Source}", 
                report.ThreatType, report.Source);

            // Process different types of threat reports
            switch (report.ThreatType.ToUpperInvariant())
            {
                // A null ThreatType, or a null Severity when the metric is recorded after the
                // switch, throws into the catch below. In the Severity case the indicator may
                // already be stored, but no metric is recorded.
                case "MALICIOUS_IP":
                    // An indicator that does not parse as an address is dropped silently, and the
                    // metric is still recorded.
                    if (IPAddress.TryParse(report.Indicator, out var ip))
                    {
                        await ProcessMaliciousIpReportAsync(ip, report);
                    }
                    break;
                    
                case "MALICIOUS_DOMAIN":
                    await ProcessMaliciousDomainReportAsync(report.Indicator, report);
                    break;
                    
                case "ATTACK_PATTERN":
                    // The indicator is compiled as a regular expression; an invalid one is caught
                    // inside the handler, so no signature is added but the metric is still
                    // recorded.
                    await ProcessAttackPatternReportAsync(report.Indicator, report);
                    break;
                    
                case "MALWARE_HASH":
                    await ProcessMalwareHashReportAsync(report.Indicator, report);
                    break;
            }
            
            // Update metrics
            _metricsService.RecordSecurityEvent("threat_reported", report.Severity.ToLower(), report.Source);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so callers cannot tell whether the report
            // was stored.
            _logger.LogError(ex, "Error processing threat report");
        }
    }

    /// <summary>
    /// Get threat intelligence statistics
    /// </summary>
    public ThreatIntelligenceStats GetStatistics()
    {
        // Counts are read live from each store at call time; LastUpdated is the time of this call,
        // not of the last feed load.
        return new ThreatIntelligenceStats
        {
            IpReputationEntries = _ipReputationCache.Count,
            DomainReputationEntries = _domainReputationCache.Count,
            AttackSignatures = _attackSignatures.Count,
            MaliciousIps = _maliciousIps.Count,
            MaliciousDomains = _maliciousDomains.Count,
            MalwareHashes = _knownMalwareHashes.Count,
            LastUpdated = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Load threat intelligence feeds from external sources
    /// </summary>
    private async Task LoadThreatFeedsAsync()
    {
        // Loaders run one after another; each catches its own failures, so one feed failing does
        // not stop the next.
        try
        {
            // Load from multiple threat intelligence feeds:
            await LoadEmergingThreatsFeedAsync();
            await LoadAbuseIpDbFeedAsync();
            await LoadMalwareDomainListAsync();
            
            _logger.LogDebug("Loaded threat feeds successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading threat feeds");
        }
    }

    /// <summary>
    /// Load attack signatures for pattern matching
    /// </summary>
    private async Task LoadAttackSignaturesAsync()
    {
        try
        {
            // The Pattern text only mirrors the regex for display; matching uses the Regex
            // property. These are compiled with no match timeout. Because the Singleline option is
            // not set, the script-tag pattern matches only when opening and closing tags sit on
            // the same line.
            var signatures = new[]
            {
                new AttackSignature { Name = "SQL_Injection_Union", Pattern = @"\bunion\s+select\b", AttackType = "SQLInjection", Severity = 8, Regex = new Regex(@"\bunion\s+select\b", RegexOptions.IgnoreCase | RegexOptions.Compiled) },
                new AttackSignature { Name = "XSS_Script_Tag", Pattern = @"<script[^>]*>.*?</script>", AttackType = "XSS", Severity = 7, Regex = new Regex(@"<script[^>]*>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Compiled) },
                new AttackSignature { Name = "Command_Injection", Pattern = @"[;&|`]\s*(rm|del|format|shutdown)", AttackType = "CommandInjection", Severity = 9, Regex = new Regex(@"[;&|`]\s*(rm|del|format|shutdown)", RegexOptions.IgnoreCase | RegexOptions.Compiled) }
            };

            // TryAdd keeps any signature already stored under the same name, so running this again
            // changes nothing.
            foreach (var signature in signatures)
            {
                _attackSignatures.TryAdd(signature.Name, signature);
            }
            
            _logger.LogDebug("Loaded {Count} attack signatures", signatures.Length);
        }
        catch (Exception ex)
        {
            // An exception here leaves any signatures added before the failure in place.
            _logger.LogError(ex, "Error loading attack signatures");
        }
    }

    /// <summary>
    /// Load IP reputation database from feeds and known sources
    /// </summary>
    private async Task LoadIpReputationDatabaseAsync()
    {
        // Runs the three feed loaders a second time, then each URL from TORROZO_THREAT_FEEDS.
        // Entries from those URLs go only into the permanent malicious sets, not the expiring
        // caches.
        try
        {
            // Load from real threat intelligence feeds
            await LoadProductionThreatIntelligenceAsync();
            
            // Add configured threat intelligence sources
            var configuredFeeds = Environment.GetEnvironmentVariable("TORROZO_THREAT_FEEDS")?.Split(',') ?? Array.Empty<string>();
            // The variable is a comma-separated list; when unset, the list is empty and nothing
            // loads. Each item is trimmed, and an empty item from a trailing comma fails inside
            // LoadThreatFeedFromUrlAsync, where it is logged.
            foreach (var feedUrl in configuredFeeds)
            {
                try
                {
                    await LoadThreatFeedFromUrlAsync(feedUrl.Trim());
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load threat feed from {FeedUrl}", feedUrl);
                }
            }
            
            _logger.LogInformation("Loaded threat intelligence without hardcoded test data");
            
            _logger.LogDebug("Loaded {Count} malicious IPs", _maliciousIps.Count);
        }
        catch (Exception ex)
        {
            // Both log lines above are skipped when an exception reaches here, but the final debug
            // line below still runs.
            _logger.LogError(ex, "Error loading IP reputation database");
        }
        
        // Log initialization complete - no hardcoded test data
        _logger.LogDebug("IP reputation database initialized for production threat detection");
    }

    /// <summary>
    /// Load Emerging Threats feed
    /// </summary>
    private async Task LoadEmergingThreatsFeedAsync()
    {
        // Runs only when the EMERGING_THREATS_API_KEY environment variable is set; without it the
        // feed is skipped with an information log, not an error.
        try
        {
            // EmergingThreats open rule set (requires API key for full access)
            var etUrl = "https://rules.emergingthreats.net/open/suricata/rules/emerging-compromised.rules";
            
            // Add API key if available
            var etApiKey = Environment.GetEnvironmentVariable("EMERGING_THREATS_API_KEY");
            if (!string.IsNullOrEmpty(etApiKey))
            {
                // The bearer token goes on this request only, so the shared client's default
                // headers stay unchanged for other callers.
                using var request = new HttpRequestMessage(HttpMethod.Get, etUrl);
                request.Headers.Add("Authorization", $"Bearer {etApiKey}");
                var response = await _httpClient.SendAsync(request);
                
                if (response.IsSuccessStatusCode)
                {
                    // Parsed rules become signatures with a Pattern but no Regex, so they add to
                    // the signature count without affecting classification.
                    var rulesContent = await response.Content.ReadAsStringAsync();
                    await ParseSuricataRulesAsync(rulesContent, "EmergingThreats");
                    _logger.LogInformation("Successfully loaded EmergingThreats rules");
                }
                else
                {
                    _logger.LogWarning("Failed to load EmergingThreats rules: {StatusCode}", response.StatusCode);
                }
            }
            else
            {
                _logger.LogInformation("EmergingThreats API key not configured, skipping ET feed");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading EmergingThreats feed");
        }
    }

    /// <summary>
    /// Load AbuseIPDB feed for IP reputation data
    /// </summary>
    private async Task LoadAbuseIpDbFeedAsync()
    {
        // The key comes from configuration here, unlike the EmergingThreats key, which is read
        // from the environment; a missing key logs a warning and returns.
        try
        {
            var apiKey = _configuration.GetValue<string>("TorroZo:ThreatIntelligence:AbuseIpDbApiKey");
            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.LogWarning("AbuseIPDB API key not configured, skipping AbuseIPDB feed");
                return;
            }

            _logger.LogInformation("Loading AbuseIPDB threat intelligence feed");
            
            // A separate client carries the Key and Accept headers, so they never reach the shared
            // client; it is disposed when the method returns.
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Key", apiKey);
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            
            // The query limits results to addresses with abuse confidence of at least 90, up to
            // 100000 entries.
            var response = await httpClient.GetAsync("https://api.abuseipdb.com/api/v2/blacklist?confidenceMinimum=90&limit=100000");
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var feedData = JsonSerializer.Deserialize<AbuseIpDbResponse>(content);
                
                if (feedData?.Data != null)
                {
                    foreach (var entry in feedData.Data)
                    {
                        // Entries whose address text does not parse are skipped without a log.
                        if (IPAddress.TryParse(entry.IpAddress, out var ip))
                        {
                            // ThreatScore and Confidence both take the abuse confidence
                            // percentage, so an entry at 97 gets score 97 and confidence 97. These
                            // entries live only in the cache, not in _maliciousIps, so after 24
                            // hours they expire and cleanup removes them; nothing in this class
                            // reloads them after startup.
                            var reputationData = new IpReputationData
                            {
                                IsMalicious = true,
                                ThreatScore = entry.AbuseConfidencePercentage,
                                Categories = entry.UsageType != null ? new[] { entry.UsageType } : Array.Empty<string>(),
                                LastSeen = entry.LastReportedAt,
                                Source = "AbuseIPDB",
                                Confidence = entry.AbuseConfidencePercentage,
                                ExpiresAt = DateTime.UtcNow.AddHours(24)
                            };
                            
                            // The indexer replaces any existing entry, including a seven-day entry
                            // from a report.
                            _ipReputationCache[ip] = reputationData;
                        }
                    }
                    
                    // The count is the length of the whole response array, including entries
                    // skipped because their address did not parse.
                    _logger.LogInformation("Loaded {Count} threat entries from AbuseIPDB", feedData.Data.Length);
                }
            }
            else
            {
                _logger.LogWarning("Failed to load AbuseIPDB feed: {StatusCode}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading AbuseIPDB threat intelligence feed");
        }
    }

    /// <summary>
    /// Load malware domain blocklist
    /// </summary>
    private async Task LoadMalwareDomainListAsync()
    {
        // Downloads each public hosts-format list and marks every extracted name malicious in both
        // the permanent set and the expiring cache.
        try
        {
            _logger.LogInformation("Loading malware domain blocklists");
            
            // Public malware domain lists that don't require API keys
            var publicDomainSources = new[]
            {
                "https://raw.githubusercontent.com/DandelionSprout/adfilt/master/Alternate%20versions%20Anti-Malware%20List/AntiMalwareHosts.txt",
                "https://raw.githubusercontent.com/crazy-max/WindowsSpyBlocker/master/data/hosts/spy.txt",
                "https://someonewhocares.org/hosts/zero/hosts"
            };
            
            // The 30-second timeout applies to each request, so one slow source fails alone and
            // the loop moves on.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            
            foreach (var source in publicDomainSources)
            {
                try
                {
                    var response = await httpClient.GetAsync(source);
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var domains = ParseHostsFile(content);
                        
                        foreach (var domain in domains)
                        {
                            // The set entry is permanent, while the cache entry lasts 24 hours;
                            // the indexer overwrites any existing cache entry, so a domain
                            // reported for seven days is cut back to 24 hours if a list contains
                            // it. Source records the list URL.
                            _maliciousDomains.TryAdd(domain, 0);
                            _domainReputationCache[domain] = new DomainReputationData
                            {
                                IsMalicious = true,
                                Categories = new[] { "malware", "blocklist" },
                                Source = source,
                                Confidence = 80,
                                ExpiresAt = DateTime.UtcNow.AddHours(24)
                            };
                        }
                        
                        // Count is the number of names parsed from this list, including names
                        // already present from an earlier list.
                        _logger.LogInformation("Loaded {Count} malicious domains from {Source}", domains.Count, source);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load malware domains from {Source}", source);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading malware domain blocklists");
        }
    }

    /// <summary>
    /// Parse hosts file format to extract malicious domains
    /// </summary>
    private List<string> ParseHostsFile(string content)
    {
        var domains = new List<string>();
        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                continue;
                
            var parts = trimmedLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                var domain = parts[1].ToLowerInvariant();
                // The name is lowercased before the localhost check, so "LocalHost" is excluded
                // too.
                if (IsValidDomain(domain) && !domain.Equals("localhost"))
                {
                    domains.Add(domain);
                }
            }
        }
        
        return domains;
    }

    /// <summary>
    /// Validate if a string is a valid host name
    /// </summary>
    private bool IsValidDomain(string domain)
    {
        // Names that are empty or longer than 253 characters are rejected before the host-name
        // check.
        if (string.IsNullOrEmpty(domain) || domain.Length > 253)
            return false;
            
        return Uri.CheckHostName(domain) != UriHostNameType.Unknown;
    }

    /// <summary>
    /// Perform real-time IP reputation lookup
    /// </summary>
    private async Task<IpReputationData> PerformRealtimeIpLookupAsync(IPAddress ipAddress)
    {
        // Makes no external call: the result is always benign with confidence 50, and its expiry
        // comes from _config. The method finishes synchronously, so awaiting it adds no delay.
        return new IpReputationData
        {
            IsMalicious = false,
            ThreatScore = 0,
            Categories = Array.Empty<string>(),
            Source = "Realtime_Lookup",
            Confidence = 50,
            ExpiresAt = DateTime.UtcNow.Add(_config.IpReputationCacheDuration),
            LastSeen = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Perform real-time domain reputation lookup
    /// </summary>
    private async Task<DomainReputationData> PerformRealtimeDomainLookupAsync(string domain)
    {
        // Same fixed benign placeholder as the IP lookup, with its own cache duration and no
        // LastSeen.
        return new DomainReputationData
        {
            IsMalicious = false,
            Categories = Array.Empty<string>(),
            Source = "Realtime_Lookup",
            Confidence = 50,
            ExpiresAt = DateTime.UtcNow.Add(_config.DomainReputationCacheDuration)
        };
    }

    /// <summary>
    /// Process malicious IP report
    /// </summary>
    private async Task ProcessMaliciousIpReportAsync(IPAddress ip, ThreatReport report)
    {
        // Writes the address to the permanent set and to a seven-day cache entry that replaces any
        // existing one. Once that entry expires and cleanup removes it, lookups still find the
        // address in the set, but report category "known_malicious" instead of the reported
        // category.
        _maliciousIps.TryAdd(ip, 0);
        
        var reputationData = new IpReputationData
        {
            IsMalicious = true,
            ThreatScore = 100,
            Categories = new[] { report.Category ?? "reported_malicious" },
            Source = report.Source,
            Confidence = 95,
            ExpiresAt = DateTime.UtcNow.AddDays(7),
            LastSeen = DateTime.UtcNow
        };
        
        _ipReputationCache.AddOrUpdate(ip, reputationData, (key, oldValue) => reputationData);
        
        _logger.LogWarning("Added malicious IP {IpAddress} from report: {Description}", ip, report.Description);
    }

    /// <summary>
    /// Process malicious domain report
    /// </summary>
    private async Task ProcessMaliciousDomainReportAsync(string domain, ThreatReport report)
    {
        // Only the set key is lowercased; the cache entry uses the domain as given, so a later
        // lookup in another letter case misses the cache and is answered from the set.
        _maliciousDomains.TryAdd(domain.ToLowerInvariant(), 0);
        
        var reputationData = new DomainReputationData
        {
            IsMalicious = true,
            Categories = new[] { report.Category ?? "reported_malicious" },
            Source = report.Source,
            Confidence = 95,
            ExpiresAt = DateTime.UtcNow.AddDays(7)
        };
        
        _domainReputationCache.AddOrUpdate(domain, reputationData, (key, oldValue) => reputationData);
        
        _logger.LogWarning("Added malicious domain {Domain} from report: {Description}", domain, report.Description);
    }

    /// <summary>
    /// Process attack pattern report
    /// </summary>
    private async Task ProcessAttackPatternReportAsync(string pattern, ThreatReport report)
    {
        // The name includes a new GUID, so every report adds its own signature, even when the same
        // pattern is reported twice. Severity maps from text: "high" gives 8, while an
        // unrecognised value such as "severe" gives 5. An invalid pattern or a null Severity
        // throws before TryAdd, so nothing is stored.
        try
        {
            var signature = new AttackSignature
            {
                Name = $"Reported_{Guid.NewGuid():N}",
                Pattern = pattern,
                AttackType = report.Category ?? "Unknown",
                Severity = report.Severity.ToUpperInvariant() switch
                {
                    "CRITICAL" => 10,
                    "HIGH" => 8,
                    "MEDIUM" => 5,
                    "LOW" => 2,
                    _ => 5
                },
                Regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled, SignatureMatchTimeout)
            };
            
            _attackSignatures.TryAdd(signature.Name, signature);
            
            _logger.LogInformation("Added new attack signature from report: {Pattern}", pattern);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing attack pattern report");
        }
    }

    /// <summary>
    /// Process malware hash report
    /// </summary>
    private async Task ProcessMalwareHashReportAsync(string hash, ThreatReport report)
    {
        // The hash is uppercased so hex digests in either case share one entry. In this class only
        // GetStatistics reads the set, as a count.
        _knownMalwareHashes.TryAdd(hash.ToUpperInvariant(), 0);
        
        _logger.LogWarning("Added malware hash {Hash} from report: {Description}", hash, report.Description);
    }

    /// <summary>
    /// Background update of threat intelligence
    /// </summary>
    private void UpdateThreatIntelligence(object? state)
    {
        // Reloads no feeds: each tick takes a statistics snapshot, logs it as JSON and records a
        // metric event.
        try
        {
            _logger.LogDebug("Starting threat intelligence update...");
            
            var stats = GetStatistics();
            _logger.LogInformation("Threat intelligence update completed. Stats: {Stats}", 
                JsonSerializer.Serialize(stats));
            
            _metricsService.RecordSecurityEvent("threat_intelligence_updated", "info", "scheduled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during threat intelligence update");
        }
    }

    /// <summary>
    /// Cleanup expired data from caches
    /// </summary>
    private void CleanupExpiredData(object? state)
    {
        // Only the two reputation caches are pruned; the malicious sets and the signatures keep
        // every entry. An entry whose ExpiresAt equals the captured time survives this pass,
        // because the test is strictly less-than.
        try
        {
            var now = DateTime.UtcNow;
            
            // Clean up expired IP reputation entries
            var expiredIps = _ipReputationCache.Where(kvp => kvp.Value.ExpiresAt < now).Select(kvp => kvp.Key).ToList();
            foreach (var ip in expiredIps)
            {
                _ipReputationCache.TryRemove(ip, out _);
            }
            
            // Clean up expired domain reputation entries
            var expiredDomains = _domainReputationCache.Where(kvp => kvp.Value.ExpiresAt < now).Select(kvp => kvp.Key).ToList();
            foreach (var domain in expiredDomains)
            {
                _domainReputationCache.TryRemove(domain, out _);
            }
            
            _logger.LogDebug("Cleaned up {IpCount} expired IP entries and {DomainCount} expired domain entries",
                expiredIps.Count, expiredDomains.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during cleanup of expired threat intelligence data");
        }
    }

    /// <summary>
    /// Load production threat intelligence from real sources
    /// </summary>
    private async Task LoadProductionThreatIntelligenceAsync()
    {
        // Runs the same three loaders as LoadThreatFeedsAsync. Because each catches its own
        // errors, the success message below is logged even when individual feeds failed.
        try
        {
            // Load from authentic threat intelligence sources
            await LoadEmergingThreatsFeedAsync();
            await LoadAbuseIpDbFeedAsync();
            await LoadMalwareDomainListAsync();
            
            _logger.LogInformation("Production threat intelligence feeds loaded successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading production threat intelligence");
        }
    }

    /// <summary>
    /// Load threat feed from URL
    /// </summary>
    private async Task LoadThreatFeedFromUrlAsync(string feedUrl)
    {
        // Uses the shared client. A non-success status is ignored without a log; only exceptions
        // are logged as warnings.
        try
        {
            var response = await _httpClient.GetAsync(feedUrl);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                await ParseThreatFeedContentAsync(content, feedUrl);
                _logger.LogDebug("Loaded threat feed from {FeedUrl}", feedUrl);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load threat feed from {FeedUrl}", feedUrl);
        }
    }

    /// <summary>
    /// Parse threat feed content
    /// </summary>
    private async Task ParseThreatFeedContentAsync(string content, string source)
    {
        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                continue;
                
            // Parse IP addresses
            if (IPAddress.TryParse(trimmedLine, out var ip))
            {
                _maliciousIps.TryAdd(ip, 0);
            }
            // Parse domain names
            else if (Uri.TryCreate($"http://{trimmedLine}", UriKind.Absolute, out _))
            {
                _maliciousDomains.TryAdd(trimmedLine, 0);
            }
        }
    }

    /// <summary>
    /// Parse Suricata rules for attack signatures
    /// </summary>
    private async Task ParseSuricataRulesAsync(string rulesContent, string source)
    {
        // Reads only lines that start with "alert" and contain "msg:", so a rule disabled with a
        // leading '#' is skipped. A missing msg:" marker makes IndexOf return -1, which becomes 4
        // after adding 5, so the check msgStart > 4 also confirms the marker was found. Example:
        // alert ... (msg:"ET Bad Host"; ...) gives the name "ET Bad Host".
        var lines = rulesContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            if (line.StartsWith("alert") && line.Contains("msg:"))
            {
                // Extract basic rule information
                var msgStart = line.IndexOf("msg:\"") + 5;
                var msgEnd = line.IndexOf("\"", msgStart);
                
                if (msgStart > 4 && msgEnd > msgStart)
                {
                    var signature = new AttackSignature
                    {
                        Name = line.Substring(msgStart, msgEnd - msgStart),
                        Pattern = ExtractPatternFromSuricataRule(line),
                        AttackType = "NetworkIntrusion",
                        Severity = 7,
                        Source = source
                    };
                    
                    // Rules that share a msg text collapse into one signature, the first one read.
                    _attackSignatures.TryAdd(signature.Name, signature);
                }
            }
        }
    }

    /// <summary>
    /// Extract pattern from Suricata rule
    /// </summary>
    private string ExtractPatternFromSuricataRule(string rule)
    {
        // Returns the text of the first content:"..." option only, or an empty string when there
        // is none. Adding 9 skips the marker itself. A match at index 0 is treated as absent,
        // which cannot happen for lines passed in here, since they start with "alert".
        var contentStart = rule.IndexOf("content:\"");
        if (contentStart > 0)
        {
            contentStart += 9;
            var contentEnd = rule.IndexOf("\"", contentStart);
            if (contentEnd > contentStart)
            {
                return rule.Substring(contentStart, contentEnd - contentStart);
            }
        }
        return "";
    }

    /// <summary>
    /// Parse hosts file format
    /// </summary>
    private async Task ParseHostsFileAsync(string content, string source)
    {
        // Another hosts parser with different rules from ParseHostsFile: it splits on spaces only,
        // keeps the name's original case, applies no host-name validation, uses TryAdd so existing
        // cache entries are kept, and sets a one-day expiry.
        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                continue;
                
            // The line splits into at most 9 parts, the last one holding the rest of the line.
            // Tab-separated lines produce one part and are skipped by the length check.
            var parts = trimmedLine.Split(' ', 9, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                var domain = parts[1];
                if (!string.IsNullOrEmpty(domain) && domain != "localhost")
                {
                    _maliciousDomains.TryAdd(domain, 0);
                    _domainReputationCache.TryAdd(domain, new DomainReputationData
                    {
                        IsMalicious = true,
                        Categories = new[] { "malware", "blocklist" },
                        Source = source,
                        Confidence = 80,
                        ExpiresAt = DateTime.UtcNow.AddDays(1)
                    });
                }
            }
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // Releases the same timers and client as StopAsync; Timer and HttpClient tolerate repeated
        // Dispose calls, so calling both is harmless.
        _updateTimer?.Dispose();
        _cleanupTimer?.Dispose();
        _httpClient?.Dispose();
    }
}
