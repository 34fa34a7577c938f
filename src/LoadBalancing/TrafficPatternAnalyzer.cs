using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Services.Kortex.LoadBalancing;

/// <summary>
/// Traffic Pattern Analyzer for identifying temporal and geographic traffic patterns
/// Uses statistical analysis to predict optimal server selection
/// </summary>
public class TrafficPatternAnalyzer : IDisposable
{
    private double _modelAccuracy = 0.0;
    
    /// <summary>
    /// Both dictionaries are keyed by server host and written only under _analysisLock during
    /// training.
    /// </summary>
    private readonly Dictionary<string, List<TrafficPattern>> _serverPatterns = new();
    private readonly Dictionary<string, TimeSeriesAnalyzer> _timeSeriesAnalyzers = new();
    private readonly object _analysisLock = new();
    
    public async Task InitializeAsync()
    {
    }
    
    /// <summary>
    /// Train the model with traffic data to identify patterns
    /// </summary>
    public void Train(TrafficDataPoint[] data)
    {
        // Ten is the total across all servers, so a single host may still train with just one or
        // two samples.
        if (data.Length < 10) return; // Need minimum data for meaningful pattern analysis
        
        lock (_analysisLock)
        {
            var serverGroups = data.GroupBy(d => d.ServerHost);
            
            foreach (var serverGroup in serverGroups)
            {
                var serverId = serverGroup.Key;
                var serverData = serverGroup.OrderBy(d => d.Timestamp).ToArray();
                
                // Train time series analyzer for this server
                if (!_timeSeriesAnalyzers.ContainsKey(serverId))
                {
                    // Analyzers persist across Train calls, and the same instance is trained again
                    // on each new batch for that host.
                    _timeSeriesAnalyzers[serverId] = new TimeSeriesAnalyzer();
                }
                
                var serverAnalyzer = _timeSeriesAnalyzers[serverId];
                
                // Extract patterns from historical data
                var patterns = ExtractTrafficPatterns(serverData);
                // Patterns are replaced wholesale per host, so older hours and days absent from
                // the new batch are dropped.
                _serverPatterns[serverId] = patterns;
                
                // Train time series model
                serverAnalyzer.Train(serverData.Select(d => new TimePoint
                {
                    Timestamp = d.Timestamp,
                    Value = d.ResponseTime,
                    Context = new Dictionary<string, double>
                    {
                        ["connections"] = d.ConcurrentConnections,
                        ["requests_per_sec"] = d.RequestsPerSecond,
                        ["error_rate"] = d.ErrorRate
                    }
                }).ToArray());
            }
            
            // Calculate overall pattern accuracy
            _modelAccuracy = CalculatePatternAccuracy();
        }
    }
    
    /// <summary>
    /// Analyze how well a server matches current traffic patterns
    /// </summary>
    public async Task<double> AnalyzePatternMatchAsync(CdnEdgeServer server, System.Net.IPAddress clientIp)
    {
        await Task.CompletedTask;
        
        lock (_analysisLock)
        {
            double totalScore = 0.0;
            double totalWeight = 0.0;
            
            // Analyze geographic pattern match
            double geoScore = AnalyzeGeographicAffinity(server, clientIp);
            // The weights add up to 1.0, so dividing by totalWeight leaves the weighted sum
            // unchanged, and the 0.5 fallback never applies.
            totalScore += geoScore * 0.3;
            totalWeight += 0.3;
            
            // Analyze temporal pattern (time of day, day of week)
            double temporalScore = AnalyzeTemporalPatterns(server);
            totalScore += temporalScore * 0.25;
            totalWeight += 0.25;
            
            // Analyze performance pattern
            double performanceScore = AnalyzeServerPerformancePattern(server);
            totalScore += performanceScore * 0.25;
            totalWeight += 0.25;
            
            // Analyze load distribution pattern
            double loadScore = AnalyzeLoadDistributionPattern(server);
            totalScore += loadScore * 0.2;
            totalWeight += 0.2;
            
            return totalWeight > 0 ? totalScore / totalWeight : 0.5;
        }
    }
    
    private List<TrafficPattern> ExtractTrafficPatterns(TrafficDataPoint[] data)
    {
        var patterns = new List<TrafficPattern>();
        
        // Extract hourly patterns
        var hourlyGroups = data.GroupBy(d => d.Timestamp.Hour);
        foreach (var hourGroup in hourlyGroups)
        {
            var avgPerformance = hourGroup.Average(d => d.ResponseTime);
            var avgLoad = hourGroup.Average(d => d.RequestsPerSecond);
            var avgErrors = hourGroup.Average(d => d.ErrorRate);
            
            patterns.Add(new TrafficPattern
            {
                Type = PatternType.Hourly,
                TimeComponent = hourGroup.Key,
                AverageResponseTime = avgPerformance,
                AverageRequestRate = avgLoad,
                ErrorRate = avgErrors,
                DataPoints = hourGroup.Count(),
                Confidence = Math.Min(1.0, hourGroup.Count() / 30.0) // More data = higher confidence
            });
        }
        
        // Extract day-of-week patterns
        var dailyGroups = data.GroupBy(d => d.Timestamp.DayOfWeek);
        foreach (var dayGroup in dailyGroups)
        {
            var avgPerformance = dayGroup.Average(d => d.ResponseTime);
            var avgLoad = dayGroup.Average(d => d.RequestsPerSecond);
            
            patterns.Add(new TrafficPattern
            {
                Type = PatternType.DayOfWeek,
                TimeComponent = (int)dayGroup.Key,
                AverageResponseTime = avgPerformance,
                AverageRequestRate = avgLoad,
                ErrorRate = dayGroup.Average(d => d.ErrorRate),
                DataPoints = dayGroup.Count(),
                Confidence = Math.Min(1.0, dayGroup.Count() / 20.0)
            });
        }
        
        return patterns;
    }
    
    private double AnalyzeGeographicAffinity(CdnEdgeServer server, System.Net.IPAddress clientIp)
    {
        // Simple geographic affinity based on IP ranges and server regions
        var clientRegion = GetRegionFromIp(clientIp);
        var serverRegion = server.Region.ToLower();
        
        // Direct region match gets highest score
        if (serverRegion.Contains(clientRegion.ToLower()))
            return 1.0;
            
        // Regional proximity scoring
        var proximityScore = GetContinentalAffinity(clientRegion, serverRegion);
        
        // Latency-based adjustment
        var latencyScore = EstimateLatencyScore(clientRegion, serverRegion);
        
        // Example: same continent with no latency entry gives 0.8 * 0.6 + 0.5 * 0.4 = 0.68.
        return (proximityScore * 0.6 + latencyScore * 0.4);
    }
    
    private double AnalyzeTemporalPatterns(CdnEdgeServer server)
    {
        if (!_serverPatterns.TryGetValue(server.Host, out var patterns))
            return 0.5; // Default if no patterns available
        
        var now = DateTime.UtcNow;
        var currentHour = now.Hour;
        var currentDay = now.DayOfWeek;
        
        double weightedScore = 0.0;
        double totalConfidence = 0.0;
        
        // Check hourly pattern
        var hourlyPattern = patterns.FirstOrDefault(p => p.Type == PatternType.Hourly && p.TimeComponent == currentHour);
        if (hourlyPattern != null)
        {
            // Each bucket contributes in proportion to its confidence. Example: hour score 0.6 at
            // confidence 1.0 and day score 0.9 at 0.5 give (0.6 + 0.45) / 1.5 = 0.7.
            double hourlyScore = CalculatePatternScore(hourlyPattern);
            weightedScore += hourlyScore * hourlyPattern.Confidence;
            totalConfidence += hourlyPattern.Confidence;
        }
        
        // Check daily pattern
        var dailyPattern = patterns.FirstOrDefault(p => p.Type == PatternType.DayOfWeek && p.TimeComponent == (int)currentDay);
        if (dailyPattern != null)
        {
            double dailyScore = CalculatePatternScore(dailyPattern);
            weightedScore += dailyScore * dailyPattern.Confidence;
            totalConfidence += dailyPattern.Confidence;
        }
        
        // Weight patterns by their confidence
        return totalConfidence > 0 ? weightedScore / totalConfidence : 0.5;
    }
    
    private double AnalyzeServerPerformancePattern(CdnEdgeServer server)
    {
        if (!_timeSeriesAnalyzers.TryGetValue(server.Host, out var analyzer))
            return 0.5;
        
        // Use time series analysis to predict current performance
        var predictedPerformance = analyzer.PredictNext();
        // A prediction of 1000 or more scores 0, and 0 scores 1. Example: 250 gives 0.75.
        return Math.Max(0, Math.Min(1, 1.0 - (predictedPerformance / 1000.0))); // Normalize to 0-1
    }
    
    private double AnalyzeLoadDistributionPattern(CdnEdgeServer server)
    {
        // Simple load distribution analysis based on server weight
        var weightScore = server.Weight / 100.0; // Assuming weight range 0-100
        
        // Estimate current load factor (simplified)
        var loadFactor = EstimateCurrentLoadFactor(server);
        // The load factor is capped at 0.95, so loadScore is at least 0.05.
        var loadScore = Math.Max(0, Math.Min(1, 1.0 - loadFactor));
        
        // Small bonus for higher-weight servers
        var weightBonus = Math.Min(0.2, weightScore * 0.1);
        return Math.Min(1.0, loadScore + weightBonus);
    }
    
    private string GetRegionFromIp(System.Net.IPAddress ipAddress)
    {
        // Simplified IP to region mapping
        // In production, this would use a proper IP geolocation database
        var ip = ipAddress.ToString();
        
        // Basic mapping for demonstration
        if (ip.StartsWith("10.") || ip.StartsWith("192.168.") ||
            (ip.StartsWith("172.") && int.TryParse(ip.Split('.')[1], out var second) && second >= 16 && second <= 31))
            return "local";
            
        // For demo purposes, assign regions based on a hash of the address bytes, the same in every run
        var regionHash = ipAddress.GetAddressBytes().Sum(b => b) % 8;
        return regionHash switch
        {
            0 => "us-east",
            1 => "us-west", 
            2 => "eu-west",
            3 => "eu-central",
            4 => "ap-southeast",
            5 => "ap-northeast",
            6 => "ap-south",
            _ => "unknown"
        };
    }
    
    private double GetContinentalAffinity(string clientRegion, string serverRegion)
    {
        // Simple continental affinity matrix
        var continentMap = new Dictionary<string, string>
        {
            ["us-east"] = "na", ["us-west"] = "na", ["us-central"] = "na",
            ["eu-west"] = "eu", ["eu-central"] = "eu", ["eu-north"] = "eu",
            ["ap-southeast"] = "ap", ["ap-northeast"] = "ap", ["ap-south"] = "ap"
        };
        
        if (continentMap.TryGetValue(clientRegion, out var clientContinent) &&
            continentMap.TryGetValue(serverRegion, out var serverContinent))
        {
            return clientContinent == serverContinent ? 0.8 : 0.3;
        }
        
        return 0.5; // Unknown regions get neutral score
    }
    
    private double EstimateLatencyScore(string clientRegion, string serverRegion)
    {
        // Simplified latency estimation matrix (higher = better)
        var latencyMatrix = new Dictionary<(string, string), double>
        {
            // Pairs are looked up in both orders, so each entry also serves the reverse pair.
            // Pairs not listed score 0.5.
            [("us-east", "us-west")] = 0.7,
            [("us-east", "eu-west")] = 0.4,
            [("us-west", "ap-southeast")] = 0.3,
            [("eu-west", "ap-southeast")] = 0.2
        };
        
        var key = (clientRegion, serverRegion);
        var reverseKey = (serverRegion, clientRegion);
        return latencyMatrix.TryGetValue(key, out var score) || latencyMatrix.TryGetValue(reverseKey, out score) ? score : 0.5;
    }
    
    private double CalculatePatternScore(TrafficPattern pattern)
    {
        // Score based on performance, errors, and request volume
        var performanceScore = Math.Max(0, Math.Min(1, 1.0 - (pattern.AverageResponseTime / 1000.0)));
        // ErrorRate is treated as a percentage here, so 100 or more scores 0.
        var errorScore = Math.Max(0, Math.Min(1, 1.0 - (pattern.ErrorRate / 100.0)));
        // A higher request rate raises the score, up to 1.0 at 1000 requests per second.
        var requestScore = Math.Min(1.0, pattern.AverageRequestRate / 1000.0);
        
        return (performanceScore * 0.5 + errorScore * 0.3 + requestScore * 0.2);
    }
    
    private double EstimateCurrentLoadFactor(CdnEdgeServer server)
    {
        // Simplified load estimation
        // In practice, this would use real-time metrics from the server
        var baseLoad = Math.Max(0.1, 1.0 / server.Priority); // Approximate using priority
        
        // Time-based variation
        var currentHour = DateTime.UtcNow.Hour;
        var timeAdjustment = currentHour >= 9 && currentHour <= 17 ? 1.3 : 0.8; // Business hours
        
        return Math.Min(0.95, baseLoad * timeAdjustment);
    }
    
    private double CalculatePatternAccuracy()
    {
        if (!_serverPatterns.Any()) return 0.0;
        
        double totalConfidence = 0;
        int patternCount = 0;
        
        foreach (var serverPatterns in _serverPatterns.Values)
        {
            foreach (var pattern in serverPatterns)
            {
                totalConfidence += pattern.Confidence;
                patternCount++;
            }
        }
        
        // Average confidence over every hourly and daily bucket of every host. The result is
        // written only when Train runs with at least 10 points.
        return patternCount > 0 ? totalConfidence / patternCount : 0.0;
    }
    
    /// <summary>
    /// Get current model confidence based on training data quality
    /// </summary>
    public double GetConfidence()
    {
        return _modelAccuracy;
    }
    
    public void Dispose()
    {
        // Runs without taking _analysisLock, so it must not overlap Train or
        // AnalyzePatternMatchAsync.
        foreach (var analyzer in _timeSeriesAnalyzers.Values)
        {
            analyzer?.Dispose();
        }
    }
}
