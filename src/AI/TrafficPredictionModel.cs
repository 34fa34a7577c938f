using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Kortex.AI;

/// <summary>
/// Predicts the load for the next hour from an hour-of-day profile of the measured load (ActualLoad) of
/// the training points; an hour without samples falls back to the mean of all hours.
/// </summary>
public class TrafficPredictionModel
{
    private readonly ILogger _logger;
    private readonly int _maxTrainingDataPoints;
    private readonly Queue<TrafficDataPoint> _trainingData = new();
    private readonly object _lock = new();

    public TrafficPredictionModel(ILogger logger, IConfiguration configuration)
    {
        _logger = logger;
        _maxTrainingDataPoints = configuration.GetValue<int>("TorroZo:Kortex:AI:MaxTrainingDataPoints", 10000);
    }

    public Task InitializeAsync()
    {
        _logger.LogInformation("Traffic prediction model initialized");
        return Task.CompletedTask;
    }

    public void AddTrainingData(TrafficDataPoint dataPoint)
    {
        if (dataPoint.ActualLoad <= 0) return; // no measured load to learn from
        lock (_lock)
        {
            _trainingData.Enqueue(dataPoint);
            while (_trainingData.Count > _maxTrainingDataPoints) _trainingData.Dequeue();
        }
    }

    public Task<TrafficPrediction> PredictTrafficAsync(RequestFeatures features)
    {
        double[] hourLoads, allLoads;
        lock (_lock)
        {
            allLoads = _trainingData.Select(d => d.ActualLoad).ToArray();
            hourLoads = _trainingData.Where(d => d.Timestamp.Hour == features.TimeOfDay).Select(d => d.ActualLoad).ToArray();
        }
        var samples = hourLoads.Length > 0 ? hourLoads : allLoads;
        // More samples and less spread give more confidence; the all-hours fallback counts half.
        var confidence = 0.0;
        if (samples.Length > 0)
        {
            var mean = samples.Average();
            var spread = Math.Sqrt(samples.Average(v => (v - mean) * (v - mean))) / mean;
            confidence = samples.Length / (samples.Length + 5.0) * Math.Max(0, 1 - spread) * (hourLoads.Length > 0 ? 1 : 0.5);
        }
        return Task.FromResult(new TrafficPrediction
        {
            PredictedLoad = samples.Length > 0 ? samples.Average() : 0,
            Confidence = confidence,
            TimeHorizon = TimeSpan.FromHours(1),
            PredictedAt = DateTime.UtcNow,
            Features = features
        });
    }

    /// <summary>Replaces the training set with the given points.</summary>
    public Task RetrainAsync(List<TrafficDataPoint> trainingData)
    {
        int count;
        lock (_lock)
        {
            _trainingData.Clear();
            foreach (var point in trainingData.TakeLast(_maxTrainingDataPoints)) AddTrainingData(point);
            count = _trainingData.Count;
        }
        _logger.LogInformation("Traffic prediction model retrained on {Count} points with measured load", count);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_lock) _trainingData.Clear();
    }
}
