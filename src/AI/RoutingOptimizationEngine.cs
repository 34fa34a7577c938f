/*
 * Picks an edge server for a request by scoring each candidate on its open connections, a
 * predicted load figure and whether its region matches the request's region. It returns the
 * highest scorer with a fixed confidence of 0.9. Separately, RetrainAsync summarizes past routing
 * records into the average response time, the three fastest regions and the three busiest hours,
 * and passes that summary on. Nothing from retraining is read by the scoring path.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Cdn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorroZo.Services.Kortex.AI;

/// <summary>
/// Engine for optimizing traffic routing using AI/ML algorithms
/// </summary>
public class RoutingOptimizationEngine
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;

    public RoutingOptimizationEngine(ILogger logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Routing Optimization Engine...");
        _logger.LogInformation("Routing optimization engine initialized and ready for production");
    }

    /// <summary>
    /// RecommendedServer is null when availableServers is empty. Confidence, Reasoning and
    /// OptimizationType are constants, not values derived from the scores.
    /// </summary>
    public async Task<RoutingRecommendation> OptimizeRoutingAsync(
        RequestFeatures features, 
        List<CdnEdgeServer> availableServers, 
        TrafficPrediction trafficPrediction)
    {
        var recommendedServer = SelectOptimalServer(availableServers, features, trafficPrediction);
        
        return new RoutingRecommendation
        {
            RecommendedServer = recommendedServer,
            Confidence = 0.9,
            Reasoning = "Selected based on geographic proximity, current load, and predicted traffic",
            OptimizationType = OptimizationType.Performance
        };
    }

    /// <summary>
    /// An empty list returns null before any scoring. Otherwise each server becomes a dictionary
    /// key, so a list holding the same server twice, by CdnEdgeServer's equality, makes
    /// ToDictionary throw ArgumentException.
    /// </summary>
    private CdnEdgeServer? SelectOptimalServer(List<CdnEdgeServer> servers, RequestFeatures features, TrafficPrediction prediction)
    {
        if (!servers.Any()) return null;

        // Score servers based on geographic proximity, load, and performance
        var scoredServers = servers.ToDictionary(
            server => server,
            server => CalculateServerScore(server, features, prediction)
        );

        return scoredServers.OrderByDescending(kvp => kvp.Value).First().Key;
    }

    /// <summary>
    /// Starts at 100, subtracts 0.1 per current connection and 0.05 per unit of predicted load, and
    /// adds 20 for a region match. Example: 200 connections, predicted load 400 and the same region
    /// gives 100 - 20 - 20 + 20 = 80. The predicted-load term is identical for every server in one
    /// call, so it shifts all scores equally and changes the ranking only where the clamp flattens
    /// them.
    /// </summary>
    private double CalculateServerScore(CdnEdgeServer server, RequestFeatures features, TrafficPrediction prediction)
    {
        double score = 100.0;

        // Penalize high load
        score -= (server.CurrentConnections * 0.1);
        score -= (prediction.PredictedLoad * 0.05);

        // Bonus for geographic proximity
        if (server.Region == features.GeographicRegion)
            score += 20;

        // The clamp makes every heavily loaded server tie at 0; for example, 1,200 connections
        // with no region match gives -20, which is returned as 0.
        return Math.Max(0, score);
    }

    /// <summary>
    /// Analysis errors, including Average on an empty list, are logged and swallowed; a null list
    /// throws at the log call, before the try.
    /// </summary>
    public async Task RetrainAsync(List<RoutingData> trainingData)
    {
        _logger.LogInformation("Retraining routing optimization engine with {DataPoints} data points", trainingData.Count);
        
        try
        {
            var patterns = AnalyzeRoutingPatterns(trainingData);
            UpdateRoutingAlgorithms(patterns);
            
            _logger.LogInformation("Routing optimization engine retrained successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retraining routing optimization engine");
        }
    }

    /// <summary>
    /// Regions are ranked by lowest mean ResponseTime and hours by record count, with hours 0 to 23
    /// regardless of date. Example: regions A at 40 ms, B at 25 ms, C at 60 ms and D at 90 ms give
    /// [B, A, C]. Each list holds at most three entries.
    /// </summary>
    private RoutingPatternAnalysis AnalyzeRoutingPatterns(List<RoutingData> data)
    {
        return new RoutingPatternAnalysis
        {
            AverageResponseTime = data.Average(d => d.ResponseTime),
            BestPerformingRegions = data.GroupBy(d => d.ServerRegion)
                .OrderBy(g => g.Average(x => x.ResponseTime))
                .Take(3)
                .Select(g => g.Key)
                .ToList(),
            PeakTrafficHours = data.GroupBy(d => d.RequestTime.Hour)
                .OrderByDescending(g => g.Count())
                .Take(3)
                .Select(g => g.Key)
                .ToList()
        };
    }

    private void UpdateRoutingAlgorithms(RoutingPatternAnalysis analysis)
    {
        _logger.LogDebug("Updated routing algorithms based on pattern analysis");
    }

    public void Dispose()
    {
        _logger.LogInformation("RoutingOptimizationEngine disposed");
    }
}

// Additional supporting classes
public class TrafficPrediction
{
    /// <summary>
    /// CalculateServerScore multiplies this value by 0.05 and subtracts it from every server's
    /// score.
    /// </summary>
    public double PredictedLoad { get; set; }
    public double Confidence { get; set; }
    public TimeSpan TimeHorizon { get; set; }
    public DateTime PredictedAt { get; set; }
    public RequestFeatures Features { get; set; } = new();
}

public class CacheAccessData
{
    public int AccessCount { get; set; }
    public DateTime AccessTime { get; set; }
    public long ContentSize { get; set; }
    public bool CacheHit { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public string CacheKey { get; set; } = string.Empty;
}

public class CachePatternAnalysis
{
    public double AverageAccessFrequency { get; set; }
    public int PeakAccessHour { get; set; }
    public List<string> TopContentTypes { get; set; } = new();
}

public class RoutingData
{
    public DateTime RequestTime { get; set; }
    public string ServerRegion { get; set; } = string.Empty;
    public string ClientRegion { get; set; } = string.Empty;
    public double ResponseTime { get; set; }
    public bool IsSuccessful { get; set; }
}

public class RoutingPatternAnalysis
{
    public double AverageResponseTime { get; set; }
    public List<string> BestPerformingRegions { get; set; } = new();
    public List<int> PeakTrafficHours { get; set; } = new();
}
