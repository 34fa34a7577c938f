// Stand-in for the AWS CloudWatch SDK (AWSSDK.CloudWatch is not served): only the members that
// src/MultiCloud calls, plus PutMetricDataAsync by which metric data is recorded. Recorded data is
// kept in memory, shared by every client of the process; statistics are computed from it per period.
// As with the SDK, a client made without keys and a region takes them from the environment
// (AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY, AWS_REGION; the SDK would then try a profile file and the
// instance metadata, neither of which is here), and its calls fail when they are not there.
using System.Collections.Concurrent;
using Amazon.CloudWatch.Model;

namespace Amazon.CloudWatch
{
    /// <summary>
    /// In-memory copy of the client that sends nothing to the CloudWatch service. The constructor
    /// taking keys and a region ignores all three and marks the client as configured, whereas the
    /// SDK signs each call with them and the service rejects bad keys.
    /// </summary>
    public class AmazonCloudWatchClient
    {
        private static readonly ConcurrentBag<(string Namespace, MetricDatum Datum)> Data = new();
        private readonly bool _configured;

        public AmazonCloudWatchClient() => _configured =
            new[] { "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY", "AWS_REGION" }.All(v => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v)));

        public AmazonCloudWatchClient(string awsAccessKeyId, string awsSecretAccessKey, Amazon.RegionEndpoint region) => _configured = true;

        private void Check()
        {
            if (!_configured) throw new Amazon.Runtime.AmazonServiceException("Unable to find credentials");
        }

        public Task<PutMetricDataResponse> PutMetricDataAsync(PutMetricDataRequest request, CancellationToken cancellationToken = default)
        {
            Check();
            foreach (var datum in request.MetricData)
            {
                Data.Add((request.Namespace, datum));
            }
            return Task.FromResult(new PutMetricDataResponse());
        }

        /// <summary>
        /// Lists every metric recorded in this process, filtered only by namespace and without
        /// paging, unlike CloudWatch, which lists metrics with data from the past two weeks and
        /// pages its results.
        /// </summary>
        public Task<ListMetricsResponse> ListMetricsAsync(ListMetricsRequest request, CancellationToken cancellationToken = default)
        {
            Check();
            var metrics = Data.Where(d => request.Namespace is null || d.Namespace == request.Namespace)
                .GroupBy(d => (d.Namespace, d.Datum.MetricName, Key(d.Datum.Dimensions)))
                .Select(g => new Metric { Namespace = g.Key.Namespace, MetricName = g.Key.MetricName, Dimensions = g.First().Datum.Dimensions })
                .ToList();
            return Task.FromResult(new ListMetricsResponse { Metrics = metrics });
        }

        /// <summary>
        /// Computes only Sum and Average; CloudWatch also returns Minimum, Maximum and SampleCount.
        /// </summary>
        public Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request, CancellationToken cancellationToken = default)
        {
            Check();
            var start = request.StartTime.ToUniversalTime();
            var end = request.EndTime.ToUniversalTime();
            var period = TimeSpan.FromSeconds(request.Period);
            var datapoints = Data
                .Where(d => d.Namespace == request.Namespace && d.Datum.MetricName == request.MetricName
                    && Key(d.Datum.Dimensions) == Key(request.Dimensions))
                .Select(d => (Time: d.Datum.Timestamp.ToUniversalTime(), d.Datum.Value))
                .Where(d => d.Time >= start && d.Time < end)
                .GroupBy(d => (d.Time - start).Ticks / period.Ticks)
                .OrderBy(g => g.Key)
                .Select(g => new Datapoint
                {
                    Timestamp = start + period * g.Key,
                    Sum = request.Statistics.Contains("Sum") ? g.Sum(d => d.Value) : 0,
                    Average = request.Statistics.Contains("Average") ? g.Average(d => d.Value) : 0,
                })
                .ToList();
            return Task.FromResult(new GetMetricStatisticsResponse { Label = request.MetricName, Datapoints = datapoints });
        }

        // A metric is told apart by its whole set of dimensions, in any order.
        private static string Key(List<Dimension>? dimensions) =>
            string.Join("\n", (dimensions ?? new()).Select(d => $"{d.Name}={d.Value}").Order(StringComparer.Ordinal));
    }
}

namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class MetricDatum
    {
        public string MetricName { get; set; } = "";
        public List<Dimension> Dimensions { get; set; } = new();
        public double Value { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    public class PutMetricDataRequest
    {
        public string Namespace { get; set; } = "";
        public List<MetricDatum> MetricData { get; set; } = new();
    }

    public class PutMetricDataResponse { }

    public class ListMetricsRequest { public string? Namespace { get; set; } }
    public class ListMetricsResponse { public List<Metric> Metrics { get; set; } = new(); }

    public class Metric
    {
        public string Namespace { get; set; } = "";
        public string MetricName { get; set; } = "";
        public List<Dimension> Dimensions { get; set; } = new();
    }

    public class GetMetricStatisticsRequest
    {
        public string Namespace { get; set; } = "";
        public string MetricName { get; set; } = "";
        public List<Dimension> Dimensions { get; set; } = new();
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int Period { get; set; }
        public List<string> Statistics { get; set; } = new();
    }

    public class GetMetricStatisticsResponse
    {
        public string Label { get; set; } = "";
        public List<Datapoint> Datapoints { get; set; } = new();
    }

    public class Datapoint
    {
        public DateTime Timestamp { get; set; }
        public double Sum { get; set; }
        public double Average { get; set; }
    }
}
