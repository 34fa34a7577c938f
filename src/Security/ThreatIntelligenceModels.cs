/*
 * Plain data shapes for threat-intelligence lookups: reputation records and results for IPs and
 * domains, attack signatures with their classification result, feed descriptors, threat reports
 * and service statistics. None of the types has behaviour. Each only sets default values, so a new
 * instance carries empty strings, empty arrays or lists, or fixed cache settings rather than
 * nulls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using TorroZo.Services.Kortex.Network;

namespace TorroZo.Services.Kortex.Security;

/// <summary>
/// Wrapper whose only member is a nullable array of entries, so a response without entries leaves
/// Data null rather than empty.
/// </summary>
public class AbuseIpDbResponse
{
    public AbuseIpEntry[]? Data { get; set; }
}

public class AbuseIpEntry
{
    /// <summary>
    /// Kept as a plain string rather than an IPAddress, unlike IpReputationResult, so any text is
    /// accepted and parsing is left to the consumer.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;
    public int ConfidencePercentage { get; set; }
    /// <summary>
    /// Two separate percentage fields are kept side by side; nothing in these types relates or
    /// reconciles them.
    /// </summary>
    public int AbuseConfidencePercentage { get; set; }
    public string? UsageType { get; set; }
    public DateTime LastReportedAt { get; set; }
}

/// <summary>
/// Configuration for threat intelligence service.
/// </summary>
public class ThreatIntelligenceConfig
{
    /// <summary>
    /// Defaults to four hours, the same as the domain cache duration below.
    /// </summary>
    public TimeSpan IpReputationCacheDuration { get; set; } = TimeSpan.FromHours(4);
    public TimeSpan DomainReputationCacheDuration { get; set; } = TimeSpan.FromHours(4);
    public bool EnableRealtimeLookup { get; set; } = true;
    /// <summary>
    /// Default ceiling of 100000 entries; these models do not enforce it themselves.
    /// </summary>
    public int MaxCacheEntries { get; set; } = 100000;
}

/// <summary>
/// IP reputation data from threat intelligence sources.
/// </summary>
public class IpReputationData
{
    public bool IsMalicious { get; set; }
    public int ThreatScore { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a new instance can be enumerated without a null check.
    /// </summary>
    public string[] Categories { get; set; } = Array.Empty<string>();
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Expiry of this cached record. The result types do not carry it, so expiry does not travel
    /// with the data handed out.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public DateTime LastSeen { get; set; }
    public int Confidence { get; set; }
}

/// <summary>
/// Domain reputation data from threat intelligence sources.
/// </summary>
public class DomainReputationData
{
    public bool IsMalicious { get; set; }
    public int Confidence { get; set; }
    public string[] Categories { get; set; } = Array.Empty<string>();
    public string Source { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Attack signature for pattern matching.
/// </summary>
public class AttackSignature
{
    public string Name { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public string AttackType { get; set; } = string.Empty;
    public int Severity { get; set; }
    /// <summary>
    /// Nullable because a signature can hold only its Pattern text until a compiled Regex is
    /// assigned.
    /// </summary>
    public Regex? Regex { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Threat feed configuration.
/// </summary>
public class ThreatFeed
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
    public int EntryCount { get; set; }
}

/// <summary>
/// Result of IP reputation lookup.
/// </summary>
public class IpReputationResult
{
    public bool IsMalicious { get; set; }
    public int ThreatScore { get; set; }
    public string[] Categories { get; set; } = Array.Empty<string>();
    public string Source { get; set; } = string.Empty;
    public DateTime LastSeen { get; set; }
    public int Confidence { get; set; }
    /// <summary>
    /// Defaults to IPAddress.None rather than null, so a result built without an address still has
    /// a non-null value.
    /// </summary>
    public IPAddress IpAddress { get; set; } = IPAddress.None;
}

/// <summary>
/// Result of domain reputation lookup.
/// </summary>
public class DomainReputationResult
{
    public bool IsMalicious { get; set; }
    public int Confidence { get; set; }
    public string Domain { get; set; } = string.Empty;
    public string[] Categories { get; set; } = Array.Empty<string>();
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Result of attack classification.
/// </summary>
public class AttackClassificationResult
{
    public bool IsKnownAttack { get; set; }
    public int Severity { get; set; }
    public string Pattern { get; set; } = string.Empty;
    public int Confidence { get; set; }
    /// <summary>
    /// Both lists start empty, so one result can collect several matched signatures and attack
    /// types through Add calls.
    /// </summary>
    public List<string> MatchedSignatures { get; set; } = new();
    public List<string> AttackTypes { get; set; } = new();
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Threat report for IP or domain.
/// </summary>
public class ThreatReport
{
    public string ThreatType { get; set; } = string.Empty;
    public string Indicator { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// A string here, whereas AttackSignature and AttackClassificationResult hold Severity as an
    /// int.
    /// </summary>
    public string Severity { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Set to the current UTC time when the object is constructed, unless the caller overwrites it.
    /// </summary>
    public DateTime ReportedAt { get; set; } = DateTime.UtcNow;
    public string? Category { get; set; }
}

/// <summary>
/// Statistics about threat intelligence service.
/// </summary>
public class ThreatIntelligenceStats
{
    public int IpReputationEntries { get; set; }
    public int DomainReputationEntries { get; set; }
    public int AttackSignatures { get; set; }
    public int MaliciousIps { get; set; }
    public int MaliciousDomains { get; set; }
    public int MalwareHashes { get; set; }
    public DateTime LastUpdated { get; set; }
}
