using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Services.Kortex.LoadBalancing;

/// <summary>
/// Predicts server load based on historical data and traffic patterns
/// </summary>
public class LoadPredictionModel : IDisposable
{
    private readonly Dictionary<string, ServerLoadModel> _serverModels = new();
    private readonly object _predictionLock = new();
    private double _globalAccuracy;

    /// <summary>
    /// Initializes the prediction model
    /// </summary>
    public async Task InitializeAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Trains the model with historical data
    /// </summary>
    public void Train(TrafficDataPoint[] data)
    {
        // Fewer than five points in total leaves every existing model untouched, including its
        // accuracy and the global accuracy.
        if (data.Length < 5) return;

        lock (_predictionLock)
        {
            // Group data by server
            var serverGroups = data.GroupBy(d => d.ServerHost);

            foreach (var serverGroup in serverGroups)
            {
                var serverId = serverGroup.Key;
                var serverData = serverGroup.OrderBy(d => d.Timestamp).ToArray();

                // A server with fewer than three points is skipped and keeps whatever model it had
                // from an earlier call.
                if (serverData.Length < 3) continue;

                if (!_serverModels.ContainsKey(serverId))
                {
                    _serverModels[serverId] = new ServerLoadModel();
                }

                var model = _serverModels[serverId];

                // Train time series model for this server
                TrainExponentialSmoothingModel(model, serverData);

                // Extract patterns
                ExtractLoadPatterns(model, serverData);

                // Validate predictions
                model.Accuracy = CalculatePredictionAccuracy(model, serverData);
            }

            // Calculate global accuracy
            _globalAccuracy = _serverModels.Values.Any()
                ? _serverModels.Values.Average(m => m.Accuracy)
                : 0;
        }
    }

    /// <summary>
    /// Trains exponential smoothing model for a server
    /// </summary>
    private void TrainExponentialSmoothingModel(ServerLoadModel model, TrafficDataPoint[] data)
    {
        const int seasonalityPeriod = 24; // Hourly seasonality
        var values = data.Select(d => CalculateLoadMetric(d)).ToArray();

        // With fewer than 24 points there is no seasonal shape, so prediction is the plain mean
        // with a zero seasonal array.
        if (values.Length < seasonalityPeriod)
        {
            // Not enough data for seasonal decomposition
            model.Level = values.Average();
            model.Trend = 0;
            model.Seasonal = new double[seasonalityPeriod];
            return;
        }

        // Initialize seasonal, trend, and level
        var level = values.Take(seasonalityPeriod).Average();
        // Trend is the per-step slope between the first two 24-point windows; with 30 values the
        // second window holds only 6, so it averages those, and with exactly 24 it is empty, so
        // the trend is 0.
        var trend = (values.Skip(seasonalityPeriod).Take(seasonalityPeriod).DefaultIfEmpty(level).Average() - level) / seasonalityPeriod;
        model.Level = level;
        model.Trend = trend;
        model.Seasonal = new double[seasonalityPeriod];

        // Calculate initial seasonal components
        for (int i = 0; i < seasonalityPeriod; i++)
        {
            var hourValues = new List<double>();
            for (int j = i; j < values.Length; j += seasonalityPeriod)
            {
                // Seasonal offsets are measured against the first-window level, not a detrended
                // series, so any trend leaks into later slots.
                hourValues.Add(values[j] - level);
            }
            model.Seasonal[i] = hourValues.Any() ? hourValues.Average() : 0;
        }

        // Apply exponential smoothing
        const double alpha = 0.3; // Level smoothing
        const double beta = 0.2;  // Trend smoothing
        const double gamma = 0.1; // Seasonal smoothing

        // Smoothing starts after the first window and assumes points are hourly and ordered; index
        // modulo 24 is position in the series, not clock hour.
        for (int i = seasonalityPeriod; i < values.Length; i++)
        {
            var seasonalIndex = i % seasonalityPeriod;
            var prevLevel = model.Level;
            var prevTrend = model.Trend;

            // Update level
            model.Level = alpha * (values[i] - model.Seasonal[seasonalIndex]) + (1 - alpha) * (prevLevel + prevTrend);

            // Update trend
            model.Trend = beta * (model.Level - prevLevel) + (1 - beta) * prevTrend;

            // Update seasonal component
            model.Seasonal[seasonalIndex] = gamma * (values[i] - model.Level) + (1 - gamma) * model.Seasonal[seasonalIndex];
        }

        // Only set on the seasonal path; with fewer than 24 points LastTraining keeps its previous
        // value.
        model.LastTraining = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculates a composite load metric from traffic data
    /// </summary>
    private double CalculateLoadMetric(TrafficDataPoint dataPoint)
    {
        // Weighted combination of different metrics
        var connectionWeight = Math.Min(1.0, dataPoint.ConcurrentConnections / 1000.0);
        var responseTimeWeight = Math.Min(1.0, dataPoint.ResponseTime / 1000.0); // ms
        var requestWeight = Math.Min(1.0, dataPoint.RequestsPerSecond / 100.0);
        var errorWeight = Math.Min(1.0, dataPoint.ErrorRate / 10.0);

        return (connectionWeight * 0.4) + (responseTimeWeight * 0.3) + (requestWeight * 0.2) + (errorWeight * 0.1);
    }

    /// <summary>
    /// Extracts traffic patterns from data
    /// </summary>
    private void ExtractLoadPatterns(ServerLoadModel model, TrafficDataPoint[] data)
    {
        // Hourly patterns
        var hourlyGroups = data.GroupBy(d => d.Timestamp.Hour);
        var hourlyAverages = new Dictionary<int, double>();

        foreach (var hourGroup in hourlyGroups)
        {
            hourlyAverages[hourGroup.Key] = hourGroup.Average(d => CalculateLoadMetric(d));
        }

        // Replaced wholesale, so hours or days missing from this batch lose any earlier pattern.
        model.HourlyPatterns = hourlyAverages;

        // Day of week patterns
        var dailyGroups = data.GroupBy(d => d.Timestamp.DayOfWeek);
        var dailyAverages = new Dictionary<DayOfWeek, double>();

        foreach (var dayGroup in dailyGroups)
        {
            dailyAverages[dayGroup.Key] = dayGroup.Average(d => CalculateLoadMetric(d));
        }

        model.DailyPatterns = dailyAverages;
    }

    /// <summary>
    /// Calculates prediction accuracy on historical data
    /// </summary>
    private double CalculatePredictionAccuracy(ServerLoadModel model, TrafficDataPoint[] data)
    {
        // Fewer than ten points reports a fixed 0.5 rather than a measured value.
        if (data.Length < 10) return 0.5; // Insufficient data

        var predictions = new List<double>();
        var actuals = new List<double>();

        // Use last 20% of data for validation
        var validationSize = Math.Max(3, data.Length / 5);
        var validationData = data.Skip(data.Length - validationSize).ToArray();

        for (int i = 0; i < validationData.Length; i++)
        {
            var actual = CalculateLoadMetric(validationData[i]);
            var predicted = PredictLoadForTime(model, validationData[i].Timestamp);

            predictions.Add(predicted);
            actuals.Add(actual);
        }

        // Calculate MAPE (Mean Absolute Percentage Error)
        double mape = 0;
        for (int i = 0; i < predictions.Count; i++)
        {
            // Points with zero actual load add no error but still count in the divisor, which
            // lifts accuracy.
            if (actuals[i] > 0)
            {
                mape += Math.Abs((actuals[i] - predictions[i]) / actuals[i]);
            }
        }
        mape /= predictions.Count;

        // Convert MAPE to accuracy (0-1 scale, higher is better)
        return Math.Max(0, Math.Min(1, 1 - mape));
    }

    /// <summary>
    /// Predicts server load using the trained model
    /// </summary>
    public async Task<double> PredictServerLoadAsync(CdnEdgeServer server)
    {
        await Task.CompletedTask; // For async signature

        lock (_predictionLock)
        {
            if (_serverModels.TryGetValue(server.Host, out var model))
            {
                var prediction = PredictLoadForTime(model, DateTime.UtcNow);

                // Apply server-specific adjustments
                prediction = ApplyServerAdjustments(prediction, server);

                // The clamp to 0.05..0.95 applies only to modelled servers; the fallback uses its
                // own 0.1..0.9 range.
                return Math.Max(0.05, Math.Min(0.95, prediction));
            }

            // Fallback prediction based on server characteristics
            return PredictDefaultLoad(server);
        }
    }

    /// <summary>
    /// Predicts load for a specific time using the model
    /// </summary>
    private double PredictLoadForTime(ServerLoadModel model, DateTime targetTime)
    {
        var hour = targetTime.Hour;
        var dayOfWeek = targetTime.DayOfWeek;

        // Base prediction from exponential smoothing
        var basePrediction = model.Level + model.Trend;

        // Add seasonal component (hourly pattern)
        var seasonalIndex = hour % model.Seasonal.Length;
        basePrediction += model.Seasonal[seasonalIndex];

        // Adjust based on learned hourly patterns
        if (model.HourlyPatterns.TryGetValue(hour, out var hourlyAdjustment))
        {
            // Pattern values lie in 0..1, so this factor is 0.85..1.15. Example: pattern 0.8 gives
            // 1.09.
            basePrediction *= (1 + (hourlyAdjustment - 0.5) * 0.3); // ±15% adjustment
        }

        // Adjust based on learned daily patterns
        if (model.DailyPatterns.TryGetValue(dayOfWeek, out var dailyAdjustment))
        {
            // Factor is 0.9..1.1. Example: pattern 0.3 gives 0.96.
            basePrediction *= (1 + (dailyAdjustment - 0.5) * 0.2); // ±10% adjustment
        }

        return basePrediction;
    }

    /// <summary>
    /// Applies server-specific adjustments to predictions
    /// </summary>
    private double ApplyServerAdjustments(double basePrediction, CdnEdgeServer server)
    {
        // Adjust based on server capacity/weight
        var capacityAdjustment = 1.0 + ((server.Priority - 1) * 0.1); // Higher priority = higher load capacity

        // Weight-based adjustment
        var weightAdjustment = Math.Max(0.5, server.Weight / 100.0);

        // Edge hosts carry a slightly higher expected load
        var hostAdjustment = server.Host.Contains("edge") ? 1.1 : 1.0;

        // Final prediction
        return (basePrediction * capacityAdjustment) / weightAdjustment * hostAdjustment;
    }

    /// <summary>
    /// Provides default load prediction when no model is available
    /// </summary>
    private double PredictDefaultLoad(CdnEdgeServer server)
    {
        // Simple heuristic based on server characteristics and time
        var now = DateTime.UtcNow;

        // Time-based component (higher load during business hours)
        var timeMultiplier = now.Hour >= 9 && now.Hour <= 17 ? 0.7 : 0.4;

        // Weekend adjustment
        var weekendMultiplier = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday ? 0.6 : 1.0;

        // Capacity-based component (higher weight = lower expected load)
        var capacityMultiplier = Math.Max(0.3, 1.0 / (server.Weight / 100.0));

        var predictedLoad = timeMultiplier * weekendMultiplier * capacityMultiplier;

        return Math.Max(0.1, Math.Min(0.9, predictedLoad));
    }

    /// <summary>
    /// Gets the current model confidence
    /// </summary>
    public double GetConfidence()
    {
        return _globalAccuracy;
    }

    /// <summary>
    /// Disposes the prediction model
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// Data model for server load predictions
/// </summary>
public class ServerLoadModel
{
    public double Level { get; set; }
    public double Trend { get; set; }
    public double[] Seasonal { get; set; } = new double[24]; // 24-hour seasonality
    public Dictionary<int, double> HourlyPatterns { get; set; } = new();
    public Dictionary<DayOfWeek, double> DailyPatterns { get; set; } = new();
    public double Accuracy { get; set; }
    public DateTime LastTraining { get; set; }
}

/// <summary>
/// Represents traffic data for analysis
/// </summary>
public class TrafficMetric
{
    public DateTime Timestamp { get; set; }
    public double RequestCount { get; set; }
    public double ResponseTime { get; set; }
    public double CpuUsage { get; set; }
    public double MemoryUsage { get; set; }
    public double NetworkThroughput { get; set; }
}

/// <summary>
/// Represents a traffic pattern
/// </summary>
public class TrafficPattern
{
    public PatternType Type { get; set; }
    public int TimeComponent { get; set; } // Hour, day, etc.
    public double AverageResponseTime { get; set; }
    public double AverageRequestRate { get; set; }
    public double ErrorRate { get; set; }
    public int DataPoints { get; set; }
    public double Confidence { get; set; }
}

/// <summary>
/// Time series analyzer for load prediction
/// </summary>
public class TimeSeriesAnalyzer : IDisposable
{
    private readonly List<TimePoint> _dataPoints = new();
    private readonly object _analysisLock = new();
    private double _trend;
    private double _level;

    public void Train(TimePoint[] data)
    {
        if (data.Length < 2) return;

        lock (_analysisLock)
        {
            _dataPoints.Clear();
            _dataPoints.AddRange(data.OrderBy(d => d.Timestamp));

            // Simple trend calculation
            if (_dataPoints.Count >= 2)
            {
                var firstHalf = _dataPoints.Take(_dataPoints.Count / 2).Average(d => d.Value);
                var secondHalf = _dataPoints.Skip(_dataPoints.Count / 2).Average(d => d.Value);
                // Slope per point between the half-means; integer division means two points divide
                // by 1. Example: halves 10 and 14 over 8 points give 1.0.
                _trend = (secondHalf - firstHalf) / (_dataPoints.Count / 2);
                // The level is the last observed value, not a smoothed one.
                _level = _dataPoints.Last().Value;
            }
        }
    }

    public double PredictNext()
    {
        lock (_analysisLock)
        {
            if (_dataPoints.Count == 0) return 100.0; // Default prediction

            var prediction = _level + _trend;
            // Clamped to 1..5000 so a steep negative trend never yields zero or below.
            return Math.Max(1.0, Math.Min(5000.0, prediction));
        }
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Represents a data point in time series
/// </summary>
public class TimePoint
{
    public DateTime Timestamp { get; set; }
    public double Value { get; set; }
    public Dictionary<string, double> Context { get; set; } = new();
}
