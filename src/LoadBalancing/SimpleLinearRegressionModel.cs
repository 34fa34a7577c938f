using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Services.Kortex.LoadBalancing;

/// <summary>
/// Simple Linear Regression model for predicting server response times and request handling capacity
/// </summary>
public class SimpleLinearRegressionModel : IDisposable
{
    /// <summary>
    /// Global fit starts as the identity line y = x, so before any training a prediction equals the
    /// estimated connection count.
    /// </summary>
    private double _slope = 1.0;
    private double _intercept = 0.0;
    private double _rSquared = 0.0;
    
    /// <summary>
    /// Keyed by server host; each Train call replaces a host's model but never removes hosts
    /// missing from later data.
    /// </summary>
    private readonly Dictionary<string, ServerRegressionModel> _serverModels = new();
    private readonly object _modelLock = new();
    
    /// <summary>
    /// Initialize the regression model
    /// </summary>
    public async Task InitializeAsync()
    {
    }
    
    /// <summary>
    /// Train the linear regression model with traffic data
    /// </summary>
    public void Train(TrafficDataPoint[] data)
    {
        // Least squares needs at least two points; with fewer, all existing models are left
        // unchanged.
        if (data.Length < 2) return;
        
        lock (_modelLock)
        {
            // Train per-server models
            var serverGroups = data.GroupBy(d => d.ServerHost);
            
            foreach (var serverGroup in serverGroups)
            {
                var serverData = serverGroup.OrderBy(d => d.Timestamp).ToArray();
                // A host with a single sample keeps whatever model it had from an earlier Train
                // call.
                if (serverData.Length < 2) continue;
                
                var serverModel = TrainServerModel(serverData);
                _serverModels[serverGroup.Key] = serverModel;
            }
            
            // Also train a global model with all data
            TrainGlobalModel(data);
        }
    }
    
    /// <summary>
    /// Ordinary least squares of ResponseTime on ConcurrentConnections. Example: points (10, 50)
    /// and (20, 70) give slope 2 and intercept 30.
    /// </summary>
    private ServerRegressionModel TrainServerModel(TrafficDataPoint[] serverData)
    {
        // Use ResponseTime as dependent variable, ConcurrentConnections as independent
        int n = serverData.Length;
        double sumX = serverData.Sum(d => d.ConcurrentConnections);
        double sumY = serverData.Sum(d => d.ResponseTime);
        double sumXY = serverData.Sum(d => d.ConcurrentConnections * d.ResponseTime);
        double sumXX = serverData.Sum(d => d.ConcurrentConnections * d.ConcurrentConnections);
        
        // Zero when every sample has the same connection count; the fit then becomes a flat line
        // at the mean response time.
        double denominator = n * sumXX - sumX * sumX;
        double slope = denominator != 0 ? (n * sumXY - sumX * sumY) / denominator : 0;
        double intercept = n != 0 ? (sumY - slope * sumX) / n : 0;
        
        // Calculate R-squared
        double yMean = sumY / n;
        double ssTotal = serverData.Sum(d => Math.Pow(d.ResponseTime - yMean, 2));
        double ssResidual = serverData.Sum(d => Math.Pow(d.ResponseTime - (slope * d.ConcurrentConnections + intercept), 2));
        // R-squared is clamped to [0, 1]; when all response times are equal, ssTotal is 0 and
        // confidence is reported as 0.
        double rSquared = ssTotal > 0 ? Math.Max(0, Math.Min(1, 1 - (ssResidual / ssTotal))) : 0;
        
        return new ServerRegressionModel
        {
            Slope = slope,
            Intercept = intercept,
            RSquared = rSquared,
            LastTraining = DateTime.UtcNow,
            DataPoints = n
        };
    }
    
    private void TrainGlobalModel(TrafficDataPoint[] data)
    {
        int n = data.Length;
        double sumX = data.Sum(d => d.ConcurrentConnections);
        double sumY = data.Sum(d => d.ResponseTime);
        double sumXY = data.Sum(d => d.ConcurrentConnections * d.ResponseTime);
        double sumXX = data.Sum(d => d.ConcurrentConnections * d.ConcurrentConnections);
        
        double denominator = n * sumXX - sumX * sumX;
        // With a zero denominator the previous global slope, intercept and R-squared are kept
        // rather than reset.
        if (denominator != 0)
        {
            _slope = (n * sumXY - sumX * sumY) / denominator;
            _intercept = (sumY - _slope * sumX) / n;
            
            // Calculate overall R-squared
            double yMean = sumY / n;
            double ssTotal = data.Sum(d => Math.Pow(d.ResponseTime - yMean, 2));
            double ssResidual = data.Sum(d => Math.Pow(d.ResponseTime - (_slope * d.ConcurrentConnections + _intercept), 2));
            _rSquared = ssTotal > 0 ? Math.Max(0, Math.Min(1, 1 - (ssResidual / ssTotal))) : 0;
        }
    }
    
    /// <summary>
    /// Predict response time for a server based on current load
    /// </summary>
    public async Task<double> PredictResponseTimeAsync(CdnEdgeServer server, System.Net.IPAddress clientIp)
    {
        await Task.CompletedTask;
        
        lock (_modelLock)
        {
            // Try server-specific model first
            if (_serverModels.TryGetValue(server.Host, out var serverModel) && serverModel.RSquared > 0.3)
            {
                // Use current load estimation (simplified)
                double estimatedLoad = EstimateCurrentConnections(server);
                double prediction = serverModel.Slope * estimatedLoad + serverModel.Intercept;
                
                // Apply server-specific adjustments
                prediction = ApplyServerAdjustments(prediction, server);
                // Clamped to at least 1 because a negative intercept or slope can push the linear
                // prediction below zero.
                return Math.Max(1.0, prediction); // Minimum 1ms
            }
            
            // Fall back to global model
            double globalLoad = EstimateCurrentConnections(server);
            double globalPrediction = _slope * globalLoad + _intercept;
            
            // Apply server-specific adjustments
            globalPrediction = ApplyServerAdjustments(globalPrediction, server);
            return Math.Max(1.0, globalPrediction);
        }
    }
    
    /// <summary>
    /// The result depends only on weight, the current UTC hour and region, never on observed
    /// traffic. Example: weight 200, hour 10, region us-east gives 100 / 2 * 1.5 * 1.4 = 105.
    /// </summary>
    private double EstimateCurrentConnections(CdnEdgeServer server)
    {
        // Simple estimation based on server weight and time of day
        double baseLoad = 100.0 / Math.Max(1.0, server.Weight / 100.0);
        
        // Time-based load factor (hourly variation)
        var currentHour = DateTime.UtcNow.Hour;
        // The 9 to 17 window uses UTC hours, not the server's local time.
        double timeFactor = currentHour >= 9 && currentHour <= 17 ? 1.5 : 0.8; // Business hours
        
        // Geographic load factor
        double geoFactor = GetGeographicLoadMultiplier(server.Region);
        
        return Math.Max(1.0, baseLoad * timeFactor * geoFactor);
    }
    
    /// <summary>
    /// Matched by substring in listed order, so any region containing "us-east" gets 1.4 whatever
    /// else it contains.
    /// </summary>
    private double GetGeographicLoadMultiplier(string region)
    {
        // Higher traffic regions get higher multipliers
        return region.ToLower() switch
        {
            var r when r.Contains("us-east") => 1.4,   // High traffic
            var r when r.Contains("us-west") => 1.2,   // Medium-high traffic
            var r when r.Contains("eu-west") => 1.3,   // High traffic
            var r when r.Contains("ap-southeast") => 1.1, // Medium traffic
            var r when r.Contains("ap-northeast") => 1.0, // Medium traffic
            _ => 0.9 // Default for other regions
        };
    }
    
    /// <summary>
    /// Priority 1 or lower gives 0.8; each step above 1 adds 10%, so priority 3 gives 1.2. A host
    /// containing "edge" gets a further 0.9.
    /// </summary>
    private double ApplyServerAdjustments(double basePrediction, CdnEdgeServer server)
    {
        // Adjust based on server priority (lower priority = higher latency)
        double priorityAdjustment = server.Priority <= 1 ? 0.8 : 1.0 + (server.Priority - 1) * 0.1;
        
        // Adjust based on server type (edge servers are faster)
        double typeAdjustment = server.Host.Contains("edge") ? 0.9 : 1.0;
        
        return basePrediction * priorityAdjustment * typeAdjustment;
    }
    
    /// <summary>
    /// Get model confidence (R-squared value)
    /// </summary>
    public double GetConfidence()
    {
        lock (_modelLock)
        {
            // Return average confidence across all server models
            if (_serverModels.Any())
            {
                // Once any server model exists, the global R-squared is no longer reported, and
                // the average includes low-R-squared models that prediction skips.
                return _serverModels.Values.Average(m => m.RSquared);
            }
            return _rSquared;
        }
    }
    
    public void Dispose()
    {
        // No special disposal needed for this model
    }
}

/// <summary>
/// Server-specific regression model
/// </summary>
public class ServerRegressionModel
{
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double RSquared { get; set; }
    public DateTime LastTraining { get; set; }
    public int DataPoints { get; set; }
}
