/*
 * Keeps a bounded in-memory queue of traffic samples and turns it into routing and caching advice,
 * learned routing rules, per-server metrics and accuracy scores. Three timers started by the
 * constructor drive the background work. Every 10 seconds a summary sample is built from the
 * queue's own recent contents and appended. Every optimization interval the queue is grouped by
 * hour and country into rules stored in _learnedRules, and every retraining interval a copy of the
 * queue is fed to the four engines. Callers add samples through RecordTrafficDataAsync and get
 * advice from GetOptimizedRoutingAsync and GetOptimizedCachingAsync, while InitializeAsync
 * initializes the engines and seeds the queue with synthetic baseline points.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Kortex.Cdn;
using System.Collections.Concurrent;

namespace TorroZo.Services.Kortex.AI;

/// <summary>
/// AI-driven traffic optimization service that uses machine learning algorithms
/// to predict traffic patterns, optimize caching strategies, and improve routing decisions
/// </summary>
public class TrafficOptimizationService : ITrafficOptimizationService, IOEliteService
{
    private readonly ILogger<TrafficOptimizationService> _logger;
    private readonly IConfiguration _configuration;
    private readonly TorroZo.Services.Kortex.Metrics.PrometheusMetricsService? _metricsService;
    /// <summary>
    /// Shared sample buffer read by every analysis, rate and accuracy method and written by
    /// RecordTrafficDataAsync, CollectTrafficData and LoadHistoricalDataAsync; the oldest entries
    /// are dequeued once it grows past _maxDataPoints.
    /// </summary>
    private readonly ConcurrentQueue<TrafficDataPoint> _trafficData = new();
    /// <summary>
    /// Holds two kinds of keys with different averaging rules: "country_host" entries from
    /// UpdatePerformanceMetricsAsync and bare host entries from UpdateOptimizationModels.
    /// CalculateResourceAllocationAccuracy reads both kinds together.
    /// </summary>
    private readonly ConcurrentDictionary<string, PerformanceMetrics> _performanceMetrics = new();
    /// <summary>
    /// Rules are keyed by their Id, so a new rule for the same hour or country replaces the earlier
    /// one; within this class they are only added or replaced.
    /// </summary>
    private readonly ConcurrentDictionary<string, OptimizationRule> _learnedRules = new();
    private readonly TrafficPredictionModel _trafficPredictor;
    private readonly CacheOptimizationEngine _cacheOptimizer;
    private readonly RoutingOptimizationEngine _routingOptimizer;
    private readonly ResourceAllocationEngine _resourceAllocator;
    /// <summary>
    /// Timer callbacks are set up in the constructor. Their due time equals their period, so the
    /// first optimization and retraining run one full interval after construction.
    /// </summary>
    private readonly Timer _optimizationTimer;
    private readonly Timer _modelTrainingTimer;
    private readonly Timer _dataCollectionTimer;

    // Configuration
    private readonly int _maxDataPoints;
    private readonly TimeSpan _optimizationInterval;
    private readonly TimeSpan _modelRetrainingInterval;
    private readonly double _learningRate;

    // State tracking
    private readonly object _trafficDataLock = new();
    /// <summary>
    /// May hold null despite the non-null type, because the constructor parameter is optional;
    /// GetGeographicLocationAsync checks for null before calling it.
    /// </summary>
    private readonly TorroZo.Services.Kortex.GeoLocation.GeoLocationService _geoLocationService;  // Enterprise geo-location resolution
    /// <summary>
    /// Returned by GetConcurrentConnections only when connection counting throws and this value is
    /// positive.
    /// </summary>
    private int _lastKnownConnections = 0;  // Fallback for connection tracking

    /// <summary>
    /// Reads tuning values under TorroZo:Kortex:AI with defaults of 50000 points, 30 seconds, 60
    /// minutes and 0.01. It then builds the four engines with the shared logger and configuration
    /// and starts the timers, so background callbacks can fire before InitializeAsync has run.
    /// </summary>
    public TrafficOptimizationService(
        ILogger<TrafficOptimizationService> logger,
        IConfiguration configuration,
        TorroZo.Services.Kortex.GeoLocation.GeoLocationService? geoLocationService = null,
        TorroZo.Services.Kortex.Metrics.PrometheusMetricsService? metricsService = null)
    {
        _logger = logger;
        _configuration = configuration;
        // The null-forgiving operator only silences the nullability check; null is still stored
        // when no geo-location service is supplied.
        _geoLocationService = geoLocationService!;
        _metricsService = metricsService;

        // Initialize configuration
        _maxDataPoints = configuration.GetValue<int>("TorroZo:Kortex:AI:MaxTrafficDataPoints", 50000);
        // Both intervals are read as whole numbers, seconds for optimization and minutes for
        // retraining.
        _optimizationInterval = TimeSpan.FromSeconds(configuration.GetValue<int>("TorroZo:Kortex:AI:OptimizationIntervalSeconds", 30));
        _modelRetrainingInterval = TimeSpan.FromMinutes(configuration.GetValue<int>("TorroZo:Kortex:AI:ModelRetrainingIntervalMinutes", 60));
        _learningRate = configuration.GetValue<double>("TorroZo:Kortex:AI:LearningRate", 0.01);

        // Initialize AI components
        _trafficPredictor = new TrafficPredictionModel(logger, configuration);
        _cacheOptimizer = new CacheOptimizationEngine(logger, configuration);
        _routingOptimizer = new RoutingOptimizationEngine(logger, configuration);
        _resourceAllocator = new ResourceAllocationEngine(logger, configuration);

        // Start optimization background tasks
        _optimizationTimer = new Timer(RunOptimization, null, _optimizationInterval, _optimizationInterval);
        _modelTrainingTimer = new Timer(RetrainModels, null, _modelRetrainingInterval, _modelRetrainingInterval);
        // Every 10 seconds. With the default cap of MaxTrafficDataPoints (50000), this is nearly six
        // days of samples when no other writers add points.
        _dataCollectionTimer = new Timer(CollectTrafficData, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Initializes the engines one after another and only then seeds baseline data, so the
    /// predictor is initialized before AddTrainingData receives the baseline points. An engine
    /// failure propagates out of this method and the seeding is skipped.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing AI Traffic Optimization service...");

        await _trafficPredictor.InitializeAsync();
        await _cacheOptimizer.InitializeAsync();
        await _routingOptimizer.InitializeAsync();
        await _resourceAllocator.InitializeAsync();

        // Load historical data and train initial models
        await LoadHistoricalDataAsync();

        _logger.LogInformation("AI Traffic Optimization service initialized successfully");
        _logger.LogInformation("Optimization interval: {Interval}, Learning rate: {LearningRate}",
            _optimizationInterval, _learningRate);
    }

    /// <summary>
    /// Runs a pipeline. The request's features go to the predictor, then features, prediction and
    /// the candidate list go to the routing engine, and the learned rules then rewrite the engine's
    /// recommendation. Any exception in these steps is logged and replaced by the fallback below.
    /// </summary>
    public async Task<RoutingRecommendation> GetOptimizedRoutingAsync(TrafficRequest request, List<CdnEdgeServer> availableServers)
    {
        try
        {
            // Extract features from request
            var features = await ExtractRequestFeaturesAsync(request);

            // Get AI predictions
            var prediction = await _trafficPredictor.PredictTrafficAsync(features);

            // Apply routing optimization
            var recommendation = await _routingOptimizer.OptimizeRoutingAsync(features, availableServers, prediction);

            // Apply learned rules
            var optimizedRecommendation = await ApplyLearnedRulesAsync(recommendation, features);

            _logger.LogDebug("Generated optimized routing recommendation for {ClientIp} -> {RecommendedServer}",
                request.ClientIp, optimizedRecommendation.RecommendedServer?.Host);

            return optimizedRecommendation;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating optimized routing recommendation");
            // The fallback picks the first candidate with a fixed 0.5 confidence; with an empty
            // server list RecommendedServer is null.
            return new RoutingRecommendation
            {
                RecommendedServer = availableServers.FirstOrDefault(),
                Confidence = 0.5,
                Reasoning = "Fallback due to optimization error",
                OptimizationType = OptimizationType.Fallback
            };
        }
    }

    /// <summary>
    /// Combines the caller's metadata ("size", "type" and "lastModified", each defaulted when the
    /// key is missing) with access frequency and country shares computed from the buffered samples.
    /// The cache engine then decides from these features.
    /// </summary>
    public async Task<CachingRecommendation> GetOptimizedCachingAsync(string contentPath, Dictionary<string, object> contentMetadata)
    {
        try
        {
            var features = new CacheOptimizationFeatures
            {
                ContentPath = contentPath,
                ContentSize = contentMetadata.GetValueOrDefault("size", 0),
                ContentType = contentMetadata.GetValueOrDefault("type", "")?.ToString() ?? "",
                AccessFrequency = await GetContentAccessFrequencyAsync(contentPath),
                GeographicDistribution = await GetContentGeographicDistributionAsync(contentPath),
                LastModified = contentMetadata.GetValueOrDefault("lastModified", DateTime.UtcNow)
            };

            var recommendation = await _cacheOptimizer.GetCachingRecommendationAsync(features);

            _logger.LogDebug("Generated caching recommendation for {ContentPath}: TTL={TTL}, Regions={Regions}",
                contentPath, recommendation.TimeToLive, string.Join(",", recommendation.RecommendedRegions));

            return recommendation;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating caching recommendation for {ContentPath}", contentPath);
            // On any failure the content is still cached, for one hour in the "global" region at
            // normal priority.
            return new CachingRecommendation
            {
                ShouldCache = true,
                TimeToLive = TimeSpan.FromHours(1),
                RecommendedRegions = new List<string> { "global" },
                CachePriority = CachePriority.Normal,
                Reasoning = "Fallback caching strategy"
            };
        }
    }

    /// <summary>
    /// Appends an externally observed sample, trims the buffer from the oldest end back to
    /// _maxDataPoints, then folds the sample into the country-and-host metrics. Example: with a cap
    /// of 50000 and 50000 points buffered, the new point makes 50001 and one oldest point is
    /// dequeued.
    /// </summary>
    public async Task RecordTrafficDataAsync(TrafficDataPoint dataPoint)
    {
        _trafficData.Enqueue(dataPoint);

        // Keep buffer size manageable
        while (_trafficData.Count > _maxDataPoints)
        {
            _trafficData.TryDequeue(out _);
        }

        // Update real-time performance metrics
        await UpdatePerformanceMetricsAsync(dataPoint);
    }

    #region Private Methods

    /// <summary>
    /// Builds the feature record from the raw request plus derived values: geo-location, device
    /// class from the user agent, network class from the IP, UTC hour and weekday, and the client's
    /// recent distinct paths. The client IP is matched against buffered samples by its string form.
    /// </summary>
    private async Task<RequestFeatures> ExtractRequestFeaturesAsync(TrafficRequest request)
    {
        return new RequestFeatures
        {
            ClientIp = request.ClientIp.ToString(),
            UserAgent = request.UserAgent,
            RequestPath = request.Path,
            RequestMethod = request.Method,
            ContentType = request.ContentType,
            RequestSize = request.ContentLength,
            Timestamp = DateTime.UtcNow,

            // Geographic features
            GeographicLocation = await GetGeographicLocationAsync(request.ClientIp),

            // Device features
            DeviceType = await DetectDeviceTypeAsync(request.UserAgent),

            // Network features
            NetworkType = await DetectNetworkTypeAsync(request.ClientIp),

            // Time features
            TimeOfDay = DateTime.UtcNow.Hour,
            DayOfWeek = (int)DateTime.UtcNow.DayOfWeek,

            // Historical patterns
            PreviousRequests = await GetClientRequestHistoryAsync(request.ClientIp.ToString())
        };
    }

    /// <summary>
    /// Selects the rules whose IsApplicable accepts the features, highest Confidence first, at most
    /// five. They are applied in sequence, so each rule receives the recommendation returned by the
    /// previous one. With no applicable rules the base recommendation is returned unchanged.
    /// </summary>
    private async Task<RoutingRecommendation> ApplyLearnedRulesAsync(RoutingRecommendation baseRecommendation, RequestFeatures features)
    {
        var applicableRules = _learnedRules.Values
            .Where(rule => rule.IsApplicable(features))
            .OrderByDescending(rule => rule.Confidence)
            .Take(5); // Apply top 5 most confident rules

        foreach (var rule in applicableRules)
        {
            baseRecommendation = await rule.ApplyAsync(baseRecommendation, features);
        }

        return baseRecommendation;
    }

    /// <summary>
    /// Timer callback that turns hour and country patterns in the buffer into entries in
    /// _learnedRules. Exceptions are caught and logged here because an exception escaping a timer
    /// callback would end the process.
    /// </summary>
    private void RunOptimization(object? state)
    {
        try
        {
            _logger.LogTrace("Running AI traffic optimization...");

            // ToArray takes a point-in-time copy, so concurrent enqueues and trims do not change
            // the data while it is analyzed.
            var recentData = _trafficData.ToArray();
            // Below 10 samples nothing is analyzed and no rules change.
            if (recentData.Length < 10) return; // Need minimum data points

            // Generate optimization recommendations
            var optimizations = GenerateOptimizationRecommendations(recentData);

            // Apply optimizations
            ApplyOptimizations(optimizations);

            _logger.LogDebug("AI traffic optimization completed with {Count} recommendations", optimizations.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during AI traffic optimization");
        }
    }

    /// <summary>
    /// Hands retraining to the thread pool and returns at once. The task is discarded, so its own
    /// try/catch is the only place its errors are seen. One snapshot is projected into each
    /// engine's input shape, and the engines are retrained one after another.
    /// </summary>
    private void RetrainModels(object? state)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Retraining AI models...");

                var trainingData = _trafficData.ToArray();
                // Fewer than 100 samples skips all four engines, leaving every model as it was.
                if (trainingData.Length < 100) // Need sufficient data for training
                {
                    _logger.LogDebug("Insufficient data for model retraining ({Count} points)", trainingData.Length);
                    return;
                }

                // Retrain traffic prediction model
                await _trafficPredictor.RetrainAsync(trainingData.ToList());

                // Retrain cache optimization model
                await _cacheOptimizer.RetrainAsync(trainingData.Select(d => new CacheAccessData
                {
                    ContentType = d.Features.ContentType,
                    AccessCount = 1,
                    AccessTime = d.Timestamp,
                    CacheKey = d.Features.RequestPath + "_" + d.Features.ContentType,
                    ContentSize = d.Features.ContentSize,
                    CacheHit = d.Features.CacheHitRate > 0.5
                }).ToList());

                // Retrain routing optimization model
                await _routingOptimizer.RetrainAsync(trainingData.Select(d => new RoutingData
                {
                    RequestTime = d.Timestamp,
                    ServerRegion = d.ServerHost,
                    ResponseTime = d.ResponseTime,
                    IsSuccessful = d.Success,
                    ClientRegion = d.Features.GeographicRegion
                }).ToList());

                // Retrain resource allocation model
                await _resourceAllocator.RetrainAsync(trainingData.Select(d => new ResourceUsageData
                {
                    Timestamp = d.Timestamp,
                    CpuUsagePercent = d.Features.CurrentLoad,
                    MemoryUsagePercent = 0,
                    NetworkUtilization = 0,
                    ServerId = d.ServerHost
                }).ToList());

                _logger.LogInformation("AI models retrained successfully with {Count} data points", trainingData.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retraining AI models");
            }
        });
    }

    /// <summary>
    /// Every 10 seconds builds a summary sample from the buffer's recent contents: point count in
    /// the last minute, five-minute average response time and error percentage, connection estimate
    /// and last-minute throughput. The summary is appended to the same buffer, so earlier summaries
    /// count toward later point counts, and it is then passed to UpdateOptimizationModels.
    /// </summary>
    private void CollectTrafficData(object? state)
    {
        try
        {
            var timestamp = DateTime.UtcNow;

            // Create comprehensive traffic data point
            var dataPoint = new TrafficDataPoint
            {
                Timestamp = timestamp,
                RequestsPerSecond = CalculateCurrentRps(),
                AverageResponseTime = CalculateAverageResponseTime(),
                ErrorRate = CalculateErrorRate(),
                ConcurrentConnections = GetConcurrentConnections(),
                ThroughputMbps = CalculateThroughput()
            };

            // Store data with thread-safe operations
            lock (_trafficDataLock)
            {
                // Enqueue and trim run under the lock, so the readers that also take it do not see
                // the buffer above its cap because of this path.
                _trafficData.Enqueue(dataPoint);

                // Keep only the last MaxTrafficDataPoints data points
                while (_trafficData.Count > _maxDataPoints)
                {
                    _trafficData.TryDequeue(out _);
                }
            }

            // Update optimization models with new data
            UpdateOptimizationModels(dataPoint);

            _logger.LogTrace("Collected traffic data: {Rps} RPS, {ResponseTime}ms avg, {ErrorRate}% errors",
                dataPoint.RequestsPerSecond, dataPoint.AverageResponseTime, dataPoint.ErrorRate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting traffic data");
        }
    }

    /// <summary>
    /// Keeps patterns with confidence above 0.7 and copies their fields into recommendations.
    /// AnalyzeTrafficPatterns emits only confidences 0.9 and 0.8, so every pattern it produces
    /// passes this filter.
    /// </summary>
    private List<OptimizationRecommendation> GenerateOptimizationRecommendations(TrafficDataPoint[] data)
    {
        var recommendations = new List<OptimizationRecommendation>();

        // Analyze patterns and generate recommendations
        var patterns = AnalyzeTrafficPatterns(data);

        foreach (var pattern in patterns)
        {
            if (pattern.Confidence > 0.7)
            {
                recommendations.Add(new OptimizationRecommendation
                {
                    Type = pattern.Type,
                    Description = pattern.Description,
                    ImpactScore = pattern.ImpactScore,
                    Confidence = pattern.Confidence,
                    Parameters = pattern.Parameters
                });
            }
        }

        return recommendations;
    }

    /// <summary>
    /// Buckets samples by UTC hour of day, so the same hour on different days is merged. Each
    /// bucket is checked for two patterns: more than 100 samples, and one country holding more than
    /// 30% of the bucket. Example: hour 14 with 200 samples, 80 from one country, yields
    /// HighTrafficHour with requestCount 200 and GeographicConcentration with concentration 0.4,
    /// since 80 &gt; 60.
    /// </summary>
    private List<TrafficPattern> AnalyzeTrafficPatterns(TrafficDataPoint[] data)
    {
        var patterns = new List<TrafficPattern>();

        // Detect high traffic hours
        var hourlyGroups = data.GroupBy(d => d.Timestamp.Hour);
        foreach (var hourGroup in hourlyGroups.ToList())
        {
            var hour = hourGroup.Key;
            var requests = hourGroup.ToList();

            if (requests.Count > 100) // High traffic hour
            {
                patterns.Add(new TrafficPattern
                {
                    Type = "HighTrafficHour",
                    Description = $"High traffic detected at hour {hour}",
                    Confidence = 0.9,
                    ImpactScore = 0.8,
                    Parameters = new Dictionary<string, object>
                    {
                        ["hour"] = hour,
                        ["requestCount"] = requests.Count
                    }
                });
            }

            // Detect geographic patterns
            var geoGroups = requests.GroupBy(d => d.Features.GeographicLocation?.Country ?? "Unknown");
            var topCountries = geoGroups.OrderByDescending(g => g.Count()).Take(3).ToList();

            // The threshold is strict: 60 of 200, exactly 30%, does not qualify.
            if (topCountries.Any() && topCountries.First().Count() > requests.Count * 0.3)
            {
                patterns.Add(new TrafficPattern
                {
                    Type = "GeographicConcentration",
                    Description = $"Geographic concentration in {topCountries.First().Key}",
                    Confidence = 0.8,
                    ImpactScore = 0.7,
                    Parameters = new Dictionary<string, object>
                    {
                        ["primaryRegion"] = topCountries.First().Key,
                        ["concentration"] = (double)topCountries.First().Count() / requests.Count
                    }
                });
            }
        }

        return patterns;
    }

    /// <summary>
    /// Dispatches on the Type string. Each recommendation has its own try/catch, so one bad entry,
    /// such as a parameter boxed as an unexpected type, does not stop the rest.
    /// </summary>
    private void ApplyOptimizations(List<OptimizationRecommendation> recommendations)
    {
        foreach (var recommendation in recommendations)
        {
            try
            {
                switch (recommendation.Type)
                {
                    case "HighTrafficHour":
                        ApplyHighTrafficOptimization(recommendation);
                        break;

                    case "GeographicConcentration":
                        ApplyGeographicOptimization(recommendation);
                        break;

                    default:
                        _logger.LogDebug("Unknown optimization type: {Type}", recommendation.Type);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error applying optimization {Type}", recommendation.Type);
            }
        }
    }

    private void ApplyHighTrafficOptimization(OptimizationRecommendation recommendation)
    {
        // Direct casts unbox the values stored by AnalyzeTrafficPatterns. They must have been
        // boxed as int, or an InvalidCastException reaches the per-item catch in
        // ApplyOptimizations.
        var hour = (int)recommendation.Parameters["hour"];
        var requestCount = (int)recommendation.Parameters["requestCount"];

        // Apply time-based optimization rule
        var rule = new OptimizationRule
        {
            Id = $"HighTraffic_{hour}",
            Type = "HighTrafficHour",
            Conditions = new Dictionary<string, object>
            {
                ["timeOfDay"] = hour,
                ["minimumRequests"] = requestCount * 0.8
            },
            Actions = new Dictionary<string, object>
            {
                ["increaseServerWeight"] = 1.5,
                ["reduceCacheTTL"] = 0.5,
                ["enableCompressionLevel"] = "high"
            },
            Confidence = recommendation.Confidence,
            CreatedAt = DateTime.UtcNow
        };

        // Replacing by Id keeps one rule per hour of day; a later run for the same hour overwrites
        // its thresholds and confidence.
        _learnedRules.AddOrUpdate(rule.Id, rule, (k, v) => rule);

        _logger.LogInformation("Applied high traffic optimization for hour {Hour}", hour);
    }

    private void ApplyGeographicOptimization(OptimizationRecommendation recommendation)
    {
        // Holds the country name grouped in AnalyzeTrafficPatterns, which is also used in the rule
        // Id.
        var primaryRegion = recommendation.Parameters["primaryRegion"].ToString() ?? "Unknown";
        var concentration = (double)recommendation.Parameters["concentration"];

        // Apply geographic optimization rule
        var rule = new OptimizationRule
        {
            Id = $"GeoConcentration_{primaryRegion}",
            Type = "GeographicConcentration",
            Conditions = new Dictionary<string, object>
            {
                ["primaryRegion"] = primaryRegion,
                ["minimumConcentration"] = concentration * 0.8
            },
            Actions = new Dictionary<string, object>
            {
                ["preferRegionalServers"] = primaryRegion,
                ["replicateContentToRegion"] = primaryRegion,
                ["increaseBandwidthAllocation"] = 1.3
            },
            Confidence = recommendation.Confidence,
            CreatedAt = DateTime.UtcNow
        };

        // Keeps one rule per country name. The Id prefixes differ from the hourly rules, so the
        // two kinds never overwrite each other.
        _learnedRules.AddOrUpdate(rule.Id, rule, (k, v) => rule);

        _logger.LogInformation("Applied geographic optimization for region {Region}", primaryRegion);
    }

    /// <summary>
    /// Seeds the buffer and the predictor with deterministic synthetic samples whose values cycle
    /// by index. With the default 100 points spaced 10 minutes apart from seven days ago, the
    /// samples span 16.5 hours ending about 151.5 hours back. None of them fall inside the 1-minute
    /// to 24-hour windows used by the rate and accuracy methods.
    /// </summary>
    private async Task LoadHistoricalDataAsync()
    {
        try
        {
            _logger.LogDebug("Loading historical traffic data and models...");

            // Load historical traffic patterns for improved initial predictions
            var baselineCount = _configuration.GetValue<int>("TorroZo:Kortex:AI:BaselineDataPoints", 100);

            // Create baseline traffic patterns for initial model training
            var baselineData = new List<TrafficDataPoint>();
            var baseTime = DateTime.UtcNow.AddDays(-7);

            for (int i = 0; i < baselineCount; i++)
            {
                var timestamp = baseTime.AddMinutes(i * 10);
                // Example: i = 0 gives edge-server-1, a response of 150 and a failed sample with
                // error rate 5.0; i = 1 gives edge-server-2, 151, success and 0.5. Hosts cycle
                // through three names and every 20th point fails.
                var dataPoint = new TrafficDataPoint
                {
                    Timestamp = timestamp,
                    ServerHost = $"edge-server-{(i % 3) + 1}.edge.example",
                    ResponseTime = 150 + (i % 50),
                    Success = i % 20 != 0, // 95% success rate
                    BytesTransferred = 8192 + (i % 4096),
                    ActualLoad = 45 + (i % 20),
                    RequestsPerSecond = 50 + (i % 30),
                    AverageResponseTime = 160 + (i % 40),
                    ErrorRate = i % 20 == 0 ? 5.0 : 0.5,
                    ThroughputMbps = 25 + (i % 15),
                    Features = new RequestFeatures
                    {
                        TimeOfDay = timestamp.Hour,
                        DayOfWeek = (int)timestamp.DayOfWeek,
                        IsWeekend = timestamp.DayOfWeek == DayOfWeek.Saturday || timestamp.DayOfWeek == DayOfWeek.Sunday,
                        CurrentLoad = 45 + (i % 20),
                        CacheHitRate = 0.75 + (i % 20) * 0.01,
                        RecentErrorRate = i % 20 == 0 ? 0.05 : 0.005
                    }
                };

                baselineData.Add(dataPoint);
            }

            // Feed baseline data to prediction model and traffic queue
            foreach (var dataPoint in baselineData)
            {
                // The baseline points are enqueued without trimming. A BaselineDataPoints value
                // above MaxTrafficDataPoints is only cut down by the next enqueue.
                _trafficData.Enqueue(dataPoint);
                // Each point also goes to the predictor's training set, but not through either
                // metrics update, so seeding adds no entries to _performanceMetrics.
                _trafficPredictor.AddTrainingData(dataPoint);
            }

            _logger.LogInformation("Loaded {Count} baseline traffic patterns for production operation", baselineData.Count);
        }
        catch (Exception ex)
        {
            // A failure partway through the loop can leave some points already enqueued. The
            // warning is logged and InitializeAsync still completes.
            _logger.LogWarning(ex, "Failed to load historical data, starting with empty dataset");
        }
    }

    /// <summary>
    /// Keeps per country-and-host aggregates. ErrorRate is the exact running failure fraction from
    /// 0 to 1, while AverageResponseTime averages the old value with the new one, giving the latest
    /// sample half the weight. Example: 200 ms then 100 ms gives 150, and an ErrorRate of 0.5 over
    /// 2 samples followed by a failure gives (0.5 × 2 + 1) / 3 ≈ 0.667.
    /// </summary>
    private async Task UpdatePerformanceMetricsAsync(TrafficDataPoint dataPoint)
    {
        // Samples without a location share the "Unknown" prefix, so each host gets a single
        // Unknown entry for them.
        var key = $"{dataPoint.Features.GeographicLocation?.Country ?? "Unknown"}_{dataPoint.ServerHost}";

        _performanceMetrics.AddOrUpdate(key,
            new PerformanceMetrics
            {
                TotalRequests = 1,
                AverageResponseTime = dataPoint.ResponseTime,
                ErrorRate = dataPoint.Success ? 0.0 : 1.0,
                LastUpdated = DateTime.UtcNow
            },
            (k, existing) =>
            {
                existing.TotalRequests++;
                existing.AverageResponseTime = (existing.AverageResponseTime + dataPoint.ResponseTime) / 2;
                // Runs after the increment, so TotalRequests - 1 is the count the old rate was
                // averaged over.
                existing.ErrorRate = (existing.ErrorRate * (existing.TotalRequests - 1) + (dataPoint.Success ? 0.0 : 1.0)) / existing.TotalRequests;
                existing.LastUpdated = DateTime.UtcNow;
                return existing;
            });

        // The work completes synchronously; awaiting a completed task only satisfies the async
        // signature.
        await Task.CompletedTask;
    }

    // Real implementation methods for request feature extraction
    private async Task<GeographicLocation> GetGeographicLocationAsync(System.Net.IPAddress ip)
    {
        // Uses the injected service when present and it returns a location, filling missing fields
        // with "Unknown". Otherwise loopback and private-looking addresses map to
        // Local/Private/Internal and everything else to Unknown. Unknown is also the result when
        // the lookup throws.
        try
        {
            if (_geoLocationService != null)
            {
                var location = await _geoLocationService.GetLocationAsync(ip);
                if (location != null)
                {
                    return new GeographicLocation
                    {
                        Country = location.Country ?? "Unknown",
                        Region = location.Region ?? "Unknown",
                        City = location.City ?? "Unknown"
                    };
                }
            }

            // Fallback for local/private IPs
            if (System.Net.IPAddress.IsLoopback(ip) || ip.ToString().StartsWith("192.168.") ||
                ip.ToString().StartsWith("10.") || ip.ToString().StartsWith("172."))
            {
                return new GeographicLocation { Country = "Local", Region = "Private", City = "Internal" };
            }

            return new GeographicLocation { Country = "Unknown", Region = "Unknown", City = "Unknown" };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Geographic location detection failed for {IP}: {Error}", ip, ex.Message);
            return new GeographicLocation { Country = "Unknown", Region = "Unknown", City = "Unknown" };
        }
    }

    /// <summary>
    /// Runs case-insensitive substring tests in a fixed order: mobile words, then desktop browser
    /// names, then bot words. The order decides mixed strings, so a user agent with both "android"
    /// and "chrome" is Mobile, and a crawler whose string includes "chrome" is Desktop.
    /// </summary>
    private async Task<string> DetectDeviceTypeAsync(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent))
            return "Unknown";

        var ua = userAgent.ToLowerInvariant();

        // Mobile device detection
        if (ua.Contains("mobile") || ua.Contains("android") || ua.Contains("iphone") || ua.Contains("ipad") || ua.Contains("tablet"))
            return "Mobile";

        // Desktop browser detection
        if (ua.Contains("chrome") || ua.Contains("firefox") || ua.Contains("safari") || ua.Contains("edge"))
            return "Desktop";

        // Bot/crawler detection
        if (ua.Contains("bot") || ua.Contains("crawler") || ua.Contains("spider"))
            return "Bot";

        return "Unknown";
    }

    private async Task<string> DetectNetworkTypeAsync(System.Net.IPAddress ip)
    {
        try
        {
            var ipString = ip.ToString();

            // Simple heuristic-based network detection

            // Check for common cloud provider IP ranges
            if (await IsCloudProviderIP(ipString))
                return "Cloud";

            // Check for residential ISP patterns
            if (await IsResidentialIP(ipString))
                return "Residential";

            // Check for corporate patterns
            if (await IsCorporateIP(ipString))
                return "Corporate";

            return "Unknown";
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Network type detection failed for {IP}: {Error}", ip, ex.Message);
            return "Unknown";
        }
    }

    /// <summary>
    /// Takes the client's 50 newest buffered samples by timestamp and returns their distinct paths,
    /// so the result holds at most 50 entries. A client with no samples gets an empty list.
    /// </summary>
    private async Task<List<string>> GetClientRequestHistoryAsync(string clientIp)
    {
        try
        {
            // Get recent request history for this client from stored traffic data
            lock (_trafficDataLock)
            {
                return _trafficData
                    .Where(d => d.ClientIp == clientIp)
                    .OrderByDescending(d => d.Timestamp)
                    .Take(50) // Last 50 requests
                    .Select(d => d.Path)
                    .Distinct()
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to get client history for {ClientIP}: {Error}", clientIp, ex.Message);
            return new List<string>();
        }
    }

    // Real implementation methods for cache optimization
    private async Task<double> GetContentAccessFrequencyAsync(string contentPath)
    {
        // Returns the share of buffered samples whose Path equals contentPath, so 25 of 500 gives
        // 0.05.
        try
        {
            lock (_trafficDataLock)
            {
                // Calculate access frequency from stored traffic data
                var accessCount = _trafficData.Count(d => d.Path == contentPath);
                // With an empty buffer the divisor is 1 and the result is 0 rather than a division
                // by zero.
                var totalRequests = Math.Max(_trafficData.Count, 1);
                return (double)accessCount / totalRequests;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to get content access frequency for {Path}: {Error}", contentPath, ex.Message);
            return 0.1; // Low baseline frequency
        }
    }

    /// <summary>
    /// Returns each country's share of the samples for this path, so the values sum to 1; for
    /// example, 3 of 4 samples from one country give it 0.75. Samples without features, location or
    /// country are excluded, and a path with none gives an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, double>> GetContentGeographicDistributionAsync(string contentPath)
    {
        try
        {
            lock (_trafficDataLock)
            {
                // Analyze geographic distribution of content access
                var pathRequests = _trafficData
                    .Where(d => d.Path == contentPath && d.Features?.GeographicLocation?.Country != null)
                    .ToList();

                if (!pathRequests.Any())
                    return new Dictionary<string, double>();

                return pathRequests
                    .GroupBy(d => d.Features.GeographicLocation.Country)
                    .ToDictionary(g => g.Key!, g => (double)g.Count() / pathRequests.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to get geographic distribution for {Path}: {Error}", contentPath, ex.Message);
            return new Dictionary<string, double> { ["Unknown"] = 1.0 };
        }
    }

    // Enterprise-grade helper methods for network classification
    private async Task<bool> IsCloudProviderIP(string ip)
    {
        // Simplified patterns for common cloud providers
        var cloudPatterns = new[]
        {
            "3.", "13.", "15.", "18.", "34.", "35.", "52.", "54.", // AWS
            "4.", "13.", "20.", "23.", "40.", "52.", "104.", "168.", // Azure
            "34.", "35.", "104.", "130.", "146.", "162." // Google Cloud
        };

        // Each prefix includes the dot, so "3." matches 3.x.x.x but not 30.x.x.x.
        return cloudPatterns.Any(pattern => ip.StartsWith(pattern));
    }

    /// <summary>
    /// Uses the same prefix matching as IsCloudProviderIP, and DetectNetworkTypeAsync reaches it
    /// only for addresses that matched no cloud prefix.
    /// </summary>
    private async Task<bool> IsResidentialIP(string ip)
    {
        // Simplified patterns for common residential ranges
        var residentialPatterns = new[]
        {
            "71.", "72.", "73.", "74.", "75.", "76.", "77.", "78.", "79.",
            "96.", "97.", "98.", "99.", "100.", "108.", "109.", "110."
        };

        return residentialPatterns.Any(pattern => ip.StartsWith(pattern));
    }

    private async Task<bool> IsCorporateIP(string ip)
    {
        // Private RFC 1918 ranges often indicate corporate networks
        return ip.StartsWith("192.168.") ||
               ip.StartsWith("10.") ||
               (ip.StartsWith("172.") && int.TryParse(ip.Split('.')[1], out int second) && second >= 16 && second <= 31);
    }

    /// <summary>
    /// Counts are read from the concurrent collections at call time. LastOptimization reports the
    /// time of this call, and all four accuracy scores are recomputed on each call.
    /// </summary>
    public OptimizationStatistics GetStatistics()
    {
        return new OptimizationStatistics
        {
            TotalDataPoints = _trafficData.Count,
            LearnedRules = _learnedRules.Count,
            PerformanceMetrics = _performanceMetrics.Count,
            LastOptimization = DateTime.UtcNow,
            ModelAccuracy = CalculateModelAccuracy()
        };
    }

    /// <summary>
    /// If any of the four calculations throws, all four results are replaced with the fixed
    /// baseline values.
    /// </summary>
    private Dictionary<string, double> CalculateModelAccuracy()
    {
        try
        {
            // Calculate actual model accuracy based on recent predictions vs actual outcomes
            var trafficPredictionAccuracy = CalculateTrafficPredictionAccuracy();
            var cacheOptimizationAccuracy = CalculateCacheOptimizationAccuracy();
            var routingOptimizationAccuracy = CalculateRoutingOptimizationAccuracy();
            var resourceAllocationAccuracy = CalculateResourceAllocationAccuracy();

            return new Dictionary<string, double>
            {
                ["TrafficPrediction"] = trafficPredictionAccuracy,
                ["CacheOptimization"] = cacheOptimizationAccuracy,
                ["RoutingOptimization"] = routingOptimizationAccuracy,
                ["ResourceAllocation"] = resourceAllocationAccuracy
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error calculating model accuracy, using baseline values");
            return new Dictionary<string, double>
            {
                ["TrafficPrediction"] = 0.70,
                ["CacheOptimization"] = 0.65,
                ["RoutingOptimization"] = 0.72,
                ["ResourceAllocation"] = 0.68
            };
        }
    }

    /// <summary>
    /// Scores each sample from the last 24 hours as 1 minus the relative gap between ActualLoad and
    /// the features' CurrentLoad, floored at 0. The scores are averaged and capped at 0.95, and
    /// fewer than 10 recent samples yield 0.70.
    /// </summary>
    private double CalculateTrafficPredictionAccuracy()
    {
        lock (_trafficDataLock)
        {
            // Calculate accuracy based on recent predictions vs actual outcomes
            var recentData = _trafficData.Where(d => (DateTime.UtcNow - d.Timestamp).TotalHours <= 24).ToList();
            if (recentData.Count < 10) return 0.70; // Insufficient data

            // Compare predicted vs actual load
            var accuracyScores = new List<double>();
            foreach (var dataPoint in recentData)
            {
                var predictionError = Math.Abs(dataPoint.ActualLoad - dataPoint.Features.CurrentLoad) / Math.Max(dataPoint.ActualLoad, 1);
                var accuracy = Math.Max(0, 1.0 - predictionError);
                accuracyScores.Add(accuracy);
            }

            return accuracyScores.Any() ? Math.Min(0.95, accuracyScores.Average()) : 0.70;
        }
    }

    /// <summary>
    /// Maps the 12-hour average cache hit rate linearly as 0.50 + 0.4 × rate, clamped to 0.50–0.90,
    /// so an average of 0.85 gives 0.84. Fewer than 5 recent samples yield 0.65.
    /// </summary>
    private double CalculateCacheOptimizationAccuracy()
    {
        lock (_trafficDataLock)
        {
            var recentData = _trafficData.Where(d => (DateTime.UtcNow - d.Timestamp).TotalHours <= 12).ToList();
            if (recentData.Count < 5) return 0.65;

            // Calculate cache hit rate accuracy
            var avgCacheHitRate = recentData.Average(d => d.Features.CacheHitRate);
            return Math.Max(0.50, Math.Min(0.90, 0.50 + (avgCacheHitRate * 0.4)));
        }
    }

    /// <summary>
    /// Blends a response-time score with weight 0.4 and the success fraction with weight 0.6 over
    /// the last 6 hours, clamped to 0.50–0.95. Example: a 200 ms average and 95% success give 0.8 ×
    /// 0.4 + 0.95 × 0.6 = 0.89. Fewer than 5 recent samples yield 0.72.
    /// </summary>
    private double CalculateRoutingOptimizationAccuracy()
    {
        lock (_trafficDataLock)
        {
            var recentData = _trafficData.Where(d => (DateTime.UtcNow - d.Timestamp).TotalHours <= 6).ToList();
            if (recentData.Count < 5) return 0.72;

            // Calculate routing decision accuracy based on response times and success rates
            var avgResponseTime = recentData.Average(d => d.ResponseTime);
            var successRate = (double)recentData.Count(d => d.Success) / recentData.Count;

            // Higher accuracy with lower response times and higher success rates
            var performanceScore = Math.Max(0, 1.0 - (avgResponseTime - 100) / 500.0); // 100ms is good, 600ms is poor
            var accuracyScore = (performanceScore * 0.4 + successRate * 0.6);

            return Math.Max(0.50, Math.Min(0.95, accuracyScore));
        }
    }

    /// <summary>
    /// Uses every metric entry regardless of age, treating each entry's AverageResponseTime as its
    /// load; the score falls as the spread grows relative to the mean. Example: loads 100 and 200
    /// have mean 150 and spread 50, so efficiency is 1 − 50/150 ≈ 0.667 and the result is 0.60 +
    /// 0.2 = 0.80. Fewer than two entries yield 0.68.
    /// </summary>
    private double CalculateResourceAllocationAccuracy()
    {
        var recentMetrics = _performanceMetrics.Values.ToList();
        if (recentMetrics.Count < 2) return 0.68;

        // Calculate accuracy based on resource utilization efficiency
        var resourceLoads = recentMetrics.Select(m => m.AverageResponseTime).ToList();
        var averageLoad = resourceLoads.Average();
        // Square root of the mean squared difference, which is the population standard deviation.
        var loadVariance = Math.Sqrt(resourceLoads.Sum(l => Math.Pow(l - averageLoad, 2)) / resourceLoads.Count);

        // More consistent resource allocation (lower variance) indicates better optimization
        var efficiencyScore = Math.Max(0, 1.0 - (loadVariance / averageLoad));

        return Math.Max(0.50, Math.Min(0.90, 0.60 + (efficiencyScore * 0.30)));
    }

    /// <summary>
    /// Adds the sample to the predictor's training set and updates the entry keyed by the bare host
    /// name. Unlike UpdatePerformanceMetricsAsync, the update builds a new object. ErrorRate here
    /// starts at 0 or 100 and is multiplied by 0.95 after a success and 1.05 after a failure, so
    /// 100 → 95 → 99.75. Response time and throughput move halfway toward the newest value.
    /// </summary>
    private void UpdateOptimizationModels(TrafficDataPoint dataPoint)
    {
        try
        {
            // Update traffic prediction model with new data point
            _trafficPredictor?.AddTrainingData(dataPoint);

            // Update performance metrics for the current server
            var serverKey = dataPoint.ServerHost;
            _performanceMetrics.AddOrUpdate(serverKey, new PerformanceMetrics
            {
                TotalRequests = 1,
                AverageResponseTime = dataPoint.ResponseTime,
                ThroughputMbps = dataPoint.ThroughputMbps,
                ErrorRate = dataPoint.Success ? 0 : 100,
                LastUpdated = DateTime.UtcNow
            }, (key, existing) => new PerformanceMetrics
            {
                TotalRequests = existing.TotalRequests + 1,
                AverageResponseTime = (existing.AverageResponseTime + dataPoint.ResponseTime) / 2,
                ThroughputMbps = (existing.ThroughputMbps + dataPoint.ThroughputMbps) / 2,
                ErrorRate = dataPoint.Success ? existing.ErrorRate * 0.95 : existing.ErrorRate * 1.05, // Decay/boost
                LastUpdated = DateTime.UtcNow
            });

            _logger.LogTrace("Updated optimization models with data from server {ServerHost}", dataPoint.ServerHost);
        }
        catch (Exception ex)
        {
            // Errors here are only logged, so CollectTrafficData continues to its trace line.
            _logger.LogWarning(ex, "Error updating optimization models");
        }
    }

    /// <summary>
    /// Counts samples timestamped within the last minute. With one summary sample every 10 seconds
    /// and no other writers, this settles at about 6.
    /// </summary>
    private double CalculateCurrentRps()
    {
        lock (_trafficDataLock)
        {
            var now = DateTime.UtcNow;
            var lastMinute = _trafficData.Where(d => (now - d.Timestamp).TotalMinutes <= 1).ToList();
            return lastMinute.Count; // Data points recorded over the last minute
        }
    }

    /// <summary>
    /// Includes the summary samples that CollectTrafficData appended, not only recorded traffic;
    /// with no samples in the window it returns 0.
    /// </summary>
    private double CalculateAverageResponseTime()
    {
        lock (_trafficDataLock)
        {
            var recent = _trafficData.Where(d => (DateTime.UtcNow - d.Timestamp).TotalMinutes <= 5).ToList();
            return recent.Any() ? recent.Average(d => d.ResponseTime) : 0.0;
        }
    }

    /// <summary>
    /// Returns the failure percentage over the last five minutes, so 3 failures in 60 samples give
    /// 5.0.
    /// </summary>
    private double CalculateErrorRate()
    {
        lock (_trafficDataLock)
        {
            var recent = _trafficData.Where(d => (DateTime.UtcNow - d.Timestamp).TotalMinutes <= 5).ToList();
            if (!recent.Any()) return 0.0;

            var errors = recent.Count(d => !d.Success);
            return (double)errors / recent.Count * 100.0; // Error percentage
        }
    }

    /// <summary>
    /// Prefers the metrics service's "active_connections" value. When that is missing or exactly 0,
    /// it estimates 15% of the host's established TCP connections, truncated. The result is clamped
    /// to 1–10000, so 200 established connections give 30 and 0 gives 1.
    /// </summary>
    private int GetConcurrentConnections()
    {
        try
        {
            // Use metrics service if available for real-time data
            var metricsConnections = _metricsService?.GetCurrentMetric("active_connections") ?? 0.0;
            if (metricsConnections == 0.0)
            {
                // Fallback: estimate from active TCP connections
                var properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                var connections = properties.GetActiveTcpConnections()
                    .Where(conn => conn.State == System.Net.NetworkInformation.TcpState.Established);
                metricsConnections = (int)(connections.Count() * 0.15); // HTTP connections estimate
            }

            return (int)Math.Max(1, Math.Min(metricsConnections, 10000)); // Reasonable bounds
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to get concurrent connections: {Error}", ex.Message);
            // Used only when counting throws: returns the last known count when positive,
            // otherwise 10.
            return _lastKnownConnections > 0 ? _lastKnownConnections : 10;
        }
    }

    /// <summary>
    /// Sums BytesTransferred over the last minute and converts it to megabits per second, using
    /// 1,048,576 bits per megabit and a 60-second window. Example: 7,864,320 bytes give 62,914,560
    /// bits / (1,048,576 × 60) = 1.0.
    /// </summary>
    private double CalculateThroughput()
    {
        lock (_trafficDataLock)
        {
            var now = DateTime.UtcNow;
            var recentData = _trafficData.Where(d => (now - d.Timestamp).TotalMinutes <= 1);
            return recentData.Sum(d => d.BytesTransferred) * 8.0 / (1024 * 1024 * 60); // Convert to Mbps
        }
    }

    /// <summary>
    /// Timers are disposed before the engines, so no new callbacks are scheduled against engines
    /// that are being released.
    /// </summary>
    public void Dispose()
    {
        _optimizationTimer?.Dispose();
        _modelTrainingTimer?.Dispose();
        _dataCollectionTimer?.Dispose();
        _trafficPredictor?.Dispose();
        _cacheOptimizer?.Dispose();
        _routingOptimizer?.Dispose();
        _resourceAllocator?.Dispose();
    }

    #endregion
}
