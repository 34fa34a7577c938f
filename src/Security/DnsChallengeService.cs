/*
 * Manages ACME DNS-01 challenge TXT records by saving them in the zone database through
 * DnsRepository and then asking DnsService to refresh its configuration. Each successful create
 * stores a DnsChallenge in an in-memory dictionary keyed by domain, and removal and validation act
 * only on domains found there. Private helpers map a challenge name to a zone by stripping the
 * _acme-challenge. prefix and then trying parent names until a zone matches. InitializeAsync
 * deletes every active _acme-challenge TXT record across all zones. Most methods catch exceptions,
 * log them and return false or an empty list rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Data.Repositories.Kortex.Dns;
using TorroZo.Services.Kortex.Dns;

namespace TorroZo.Services.Kortex.Security;


public class DnsChallengeService : IOEliteService
{
    private readonly DnsService _dnsService;
    private readonly DnsRepository _dnsRepository;
    private readonly ILogger<DnsChallengeService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Keyed by the domain string exactly as callers pass it, with the default ordinal
    /// case-sensitive comparer, so "Example.com" and "example.com" are separate entries. It holds
    /// only challenges whose record was saved, and lives only as long as this instance.
    /// </summary>
    private readonly Dictionary<string, DnsChallenge> _activeChallenges = new();

    public DnsChallengeService(DnsService dnsService, DnsRepository dnsRepository, ILogger<DnsChallengeService> logger, IConfiguration configuration)
    {
        _dnsService = dnsService;
        _dnsRepository = dnsRepository;
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// Cleanup scans every zone, so calling this after challenges exist would delete their records
    /// while their entries stay in _activeChallenges.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing DNS Challenge Service...");
        
        // Clean up any existing challenge records
        await CleanupExistingChallengesAsync();
        
        _logger.LogInformation("DNS Challenge Service initialized successfully");
    }

    /// <summary>
    /// Creates a DNS TXT record for ACME challenge validation
    /// </summary>
    public async Task<bool> CreateChallengeRecordAsync(string domain, string keyAuth)
    {
        try
        {
            var challengeName = $"_acme-challenge.{domain}";
            var challengeValue = TxtValue(keyAuth); // For DNS-01, the base64url SHA-256 digest of the key authorization
            
            _logger.LogInformation("Creating DNS challenge record for domain {Domain}", domain);
            
            // Create the TXT record
            var success = await CreateTxtRecordAsync(challengeName, challengeValue, ttl: 60);
            
            if (success)
            {
                // The ten-minute expiry is what ValidateChallengeRecordAsync and
                // CleanupExpiredChallengesAsync compare against UtcNow.
                var challenge = new DnsChallenge
                {
                    Domain = domain,
                    ChallengeName = challengeName,
                    ChallengeValue = challengeValue,
                    CreatedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddMinutes(10)
                };
                
                // The indexer overwrites any earlier challenge for the same domain without
                // deleting its record. A later removal still clears both, because
                // RemoveTxtRecordAsync deletes every TXT record with that name.
                _activeChallenges[domain] = challenge;
                _logger.LogInformation("DNS challenge record created for domain {Domain}", domain);
                
                // Wait for DNS propagation
                await Task.Delay(TimeSpan.FromSeconds(5));
                
                return true;
            }
            
            _logger.LogError("Failed to create DNS challenge record for domain {Domain}", domain);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating DNS challenge record for domain {Domain}", domain);
            return false;
        }
    }

    /// <summary>
    /// Removes the DNS TXT record after challenge completion
    /// </summary>
    public async Task<bool> RemoveChallengeRecordAsync(string domain)
    {
        try
        {
            // Only domains created through this instance can be removed here; records found by the
            // startup cleanup never enter the dictionary.
            if (!_activeChallenges.TryGetValue(domain, out var challenge))
            {
                _logger.LogWarning("No active challenge found for domain {Domain}", domain);
                return false;
            }
            
            _logger.LogInformation("Removing DNS challenge record for domain {Domain}", domain);
            
            var success = await RemoveTxtRecordAsync(challenge.ChallengeName);
            
            if (success)
            {
                // The entry is dropped only when removal succeeded, so a failed removal leaves it
                // for a retry or for CleanupExpiredChallengesAsync.
                _activeChallenges.Remove(domain);
                _logger.LogInformation("DNS challenge record removed for domain {Domain}", domain);
                return true;
            }
            
            _logger.LogError("Failed to remove DNS challenge record for domain {Domain}", domain);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing DNS challenge record for domain {Domain}", domain);
            return false;
        }
    }

    /// <summary>
    /// Validates that the DNS challenge record is properly set
    /// </summary>
    public async Task<bool> ValidateChallengeRecordAsync(string domain, string expectedKeyAuth)
    {
        try
        {
            if (!_activeChallenges.TryGetValue(domain, out var challenge))
            {
                _logger.LogWarning("No active challenge found for domain {Domain}", domain);
                return false;
            }
            
            // An expired challenge fails even if its record is still correct, and its record is
            // removed as a side effect.
            if (challenge.ExpiresAt <= DateTime.UtcNow)
            {
                _logger.LogWarning("Challenge for domain {Domain} has expired", domain);
                await RemoveChallengeRecordAsync(domain);
                return false;
            }
            
            // Query DNS to verify the record exists
            var records = await QueryTxtRecordsAsync(challenge.ChallengeName);
            
            // The match ignores case, so a stored value differing from the expected digest only
            // in letter case still counts as valid. Only records in the zone database are read
            // here, not a live DNS lookup.
            var validRecord = records.FirstOrDefault(r => 
                r.Value.Equals(TxtValue(expectedKeyAuth), StringComparison.OrdinalIgnoreCase));
                
            // The expected value is recomputed from expectedKeyAuth rather than read from
            // challenge.ChallengeValue, so a key authorization different from the one used at
            // creation fails.
            if (validRecord != null)
            {
                _logger.LogInformation("DNS challenge record validated for domain {Domain}", domain);
                return true;
            }
            
            _logger.LogWarning("DNS challenge record not found or invalid for domain {Domain}", domain);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating DNS challenge record for domain {Domain}", domain);
            return false;
        }
    }

    /// <summary>
    /// Gets all active challenges
    /// </summary>
    public List<DnsChallenge> GetActiveChallenges()
    {
        // The list is new, so changes to it don't touch the dictionary, but its elements are the
        // same DnsChallenge objects that are stored.
        return _activeChallenges.Values.ToList();
    }

    /// <summary>
    /// Cleans up expired challenges
    /// </summary>
    public async Task CleanupExpiredChallengesAsync()
    {
        // ToList materializes the matches first because RemoveChallengeRecordAsync removes entries
        // from the dictionary, and changing it while enumerating it would throw
        // InvalidOperationException.
        var expiredChallenges = _activeChallenges
            .Where(kvp => kvp.Value.ExpiresAt <= DateTime.UtcNow)
            .ToList();
            
        foreach (var expired in expiredChallenges)
        {
            _logger.LogInformation("Cleaning up expired challenge for domain {Domain}", expired.Key);
            // The result is ignored; entries whose removal failed stay in the dictionary and are
            // tried again on the next call.
            await RemoveChallengeRecordAsync(expired.Key);
        }
    }

    private async Task CleanupExistingChallengesAsync()
    {
        try
        {
            // Find and remove any existing _acme-challenge records
            var existingRecords = await QueryTxtRecordsAsync("_acme-challenge");
            
            foreach (var record in existingRecords)
            {
                _logger.LogInformation("Removing existing challenge record: {RecordName}", record.Name);
                // Removal deletes every TXT record with this name in its zone and refreshes each
                // time, so duplicate names lead to repeat calls that find nothing. Failures return
                // false and the loop continues.
                await RemoveTxtRecordAsync(record.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up existing challenge records");
        }
    }

    private async Task<bool> CreateTxtRecordAsync(string name, string value, int ttl)
    {
        try
        {
            _logger.LogInformation("Creating TXT record: {Name} = {Value} (TTL: {Ttl})", name, value, ttl);
            
            // Extract zone from challenge name (remove _acme-challenge prefix)
            var zoneName = ExtractZoneFromChallengeName(name);
            // Because the name always starts with the prefix, this is empty only when the domain
            // was empty: "_acme-challenge." minus its prefix leaves "".
            if (string.IsNullOrEmpty(zoneName))
            {
                _logger.LogError("Could not determine zone for challenge name: {Name}", name);
                return false;
            }
            
            // Find the zone
            var zone = await FindZoneAsync(zoneName);
            if (zone == null)
            {
                _logger.LogError("Zone not found for challenge: {ZoneName}", zoneName);
                return false;
            }
            
            // Name keeps the full challenge name rather than a zone-relative one. Status active is
            // what the all-zones scan in QueryTxtRecordsAsync filters on.
            var record = new DnsRecord
            {
                Id = TorroZo.DbObjectId.NewId(),
                ZoneId = zone.Id,
                Name = name,
                Type = DnsRecordType.TXT,
                Value = value,
                Ttl = ttl,
                Priority = 0,
                Weight = 100,
                Status = TorroZo.EntityStatus.active,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Comments = "ACME DNS Challenge Record - Auto-generated"
            };
            
            // If the refresh below throws, the record stays saved while this method returns false
            // and no challenge is tracked.
            await _dnsRepository.SaveRecordAsync(record);
            
            // Refresh DNS configuration to apply changes
            await _dnsService.RefreshConfigurationAsync();
            
            _logger.LogInformation("Successfully created TXT record for challenge: {Name}", name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating TXT record for challenge: {Name}", name);
            return false;
        }
    }

    private async Task<bool> RemoveTxtRecordAsync(string name)
    {
        try
        {
            _logger.LogInformation("Removing TXT record: {Name}", name);
            
            // Extract zone from challenge name
            var zoneName = ExtractZoneFromChallengeName(name);
            if (string.IsNullOrEmpty(zoneName))
            {
                _logger.LogError("Could not determine zone for challenge name: {Name}", name);
                return false;
            }
            
            // Find the zone
            var zone = await FindZoneAsync(zoneName);
            if (zone == null)
            {
                _logger.LogError("Zone not found for challenge: {ZoneName}", zoneName);
                return false;
            }
            
            // Find and delete the specific record
            var records = await _dnsRepository.GetRecordsAsync(zone.Id, name, DnsRecordType.TXT);
            
            // Every matching record is deleted, and the method returns true even when none were
            // found.
            foreach (var record in records)
            {
                await _dnsRepository.DeleteRecordAsync(record.Id);
                _logger.LogDebug("Deleted TXT record: {RecordId} for {Name}", record.Id, name);
            }
            
            // Refresh DNS configuration to apply changes
            await _dnsService.RefreshConfigurationAsync();
            
            _logger.LogInformation("Successfully removed {RecordCount} TXT record(s) for challenge: {Name}", 
                records.Count, name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing TXT record for challenge: {Name}", name);
            return false;
        }
    }

    /// <summary>
    /// Queries in one of two modes: the bare prefix scans all zones, and any other name looks up a
    /// single zone.
    /// </summary>
    private async Task<List<DnsRecord>> QueryTxtRecordsAsync(string name)
    {
        try
        {
            _logger.LogInformation("Querying TXT records for: {Name}", name);
            
            var allRecords = new List<DnsRecord>();
            
            // Handle wildcard queries for cleanup
            if (name.Equals("_acme-challenge", StringComparison.OrdinalIgnoreCase))
            {
                // Search all zones for TXT records starting with _acme-challenge
                var zones = await _dnsService.GetAllZonesAsync();
                foreach (var zone in zones)
                {
                    // This branch keeps only active TXT records whose names start with the prefix,
                    // compared case-insensitively.
                    var challengeRecords = (await _dnsRepository.GetZoneRecordsAsync(zone.Id))
                        .Where(r => r.Type == DnsRecordType.TXT && 
                                   r.Name.StartsWith("_acme-challenge", StringComparison.OrdinalIgnoreCase) &&
                                   r.Status == TorroZo.EntityStatus.active)
                        .ToList();
                    
                    allRecords.AddRange(challengeRecords);
                }
            }
            else
            {
                // Extract zone from specific challenge name
                var zoneName = ExtractZoneFromChallengeName(name);
                // When no zone matches, the empty list is returned without an error being logged.
                if (!string.IsNullOrEmpty(zoneName))
                {
                    var zone = await FindZoneAsync(zoneName);
                    if (zone != null)
                    {
                        allRecords = await _dnsRepository.GetRecordsAsync(zone.Id, name, DnsRecordType.TXT);
                    }
                }
            }
            
            _logger.LogInformation("Found {RecordCount} TXT records for: {Name}", 
                allRecords.Count, name);
            
            return allRecords;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying TXT records for: {Name}", name);
            // Errors yield the same empty list as "no records", so callers such as validation
            // simply see a missing record.
            return new List<DnsRecord>();
        }
    }
    
    /// <summary>The zone that holds a name: the name itself or its nearest parent that is a zone.</summary>
    private async Task<Zone?> FindZoneAsync(string name)
    {
        // labels[1..] drops the leftmost label each pass: "a.b.c" tries "a.b.c", then "b.c", then
        // "c". An empty name splits to one empty label, is tried once, and then the loop stops.
        for (var labels = name.Split('.'); labels.Length > 0; labels = labels[1..])
        {
            // The { } pattern matches any non-null result and binds it, so the nearest matching
            // name wins.
            if (await _dnsService.GetZoneAsync(string.Join('.', labels)) is { } zone) return zone;
        }
        return null;
    }

    /// <summary>The TXT value of a DNS-01 challenge (RFC 8555, 8.4).</summary>
    private static string TxtValue(string keyAuth)
        => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(keyAuth)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// A name without the prefix is returned unchanged and treated as the domain itself, and only
    /// an empty or null input gives an empty result.
    /// </summary>
    private string ExtractZoneFromChallengeName(string challengeName)
    {
        if (string.IsNullOrEmpty(challengeName))
            return string.Empty;
            
        // Remove _acme-challenge prefix to get the actual zone/domain
        if (challengeName.StartsWith("_acme-challenge.", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix, including its trailing dot, is 16 characters, so
            // "_acme-challenge.example.com" yields "example.com".
            return challengeName.Substring("_acme-challenge.".Length);
        }
        
        return challengeName;
    }
}

/// <summary>
/// The in-memory record of a created challenge. ChallengeValue holds the computed base64url digest,
/// not the key authorization, and Domain is the dictionary key it was stored under.
/// </summary>
public class DnsChallenge
{
    public string Domain { get; set; } = string.Empty;
    public string ChallengeName { get; set; } = string.Empty;
    public string ChallengeValue { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
