/*
 * Declares a disposable prediction engine contract. The engine chooses a server for a client IP,
 * takes response-time and error feedback for each host, and reports statistics. The enums name the
 * balancing algorithms and the pattern periods.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Services.Kortex.LoadBalancing;

public interface ITrafficPredictionEngine : IDisposable
{
    Task InitializeAsync();
    Task<TrafficPrediction> PredictOptimalServerAsync(List<CdnEdgeServer> availableServers, IPAddress clientIp);
    void UpdateServerPerformance(string serverHost, double responseTime, bool wasError);
    PredictionStatistics GetStatistics();
}

public enum LoadBalancingAlgorithm
{
    WeightedRoundRobin,
    LeastConnections,
    GeographicProximity,
    ResponseTime,
    ResourceUtilization,
    SessionAffinity,
    AIPowered,
    Hybrid
}

public enum PatternType
{
    Hourly,
    DayOfWeek,
    Monthly,
    Seasonal
}
