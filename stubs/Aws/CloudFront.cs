// Stand-in for the AWS CloudFront SDK (AWSSDK.CloudFront is not served): only the members that
// src/MultiCloud calls. It keeps the distributions and invalidations it creates in memory, shared by
// every client of the process, as the service would keep them for one account.
using System.Collections.Concurrent;
using Amazon.CloudFront.Model;
using Amazon.Runtime;

namespace Amazon.CloudFront
{
    public enum OriginProtocolPolicy { HttpOnly, MatchViewer, HttpsOnly }
    public enum ViewerProtocolPolicy { AllowAll, HttpsOnly, RedirectToHttps }
    public enum ItemSelection { None, Whitelist, All }
    public enum PriceClass { PriceClass_100, PriceClass_200, PriceClass_All }

    public class AmazonCloudFrontConfig
    {
        public RegionEndpoint? RegionEndpoint { get; set; }
    }

    /// <summary>
    /// Every cancellation token, secretKey and config are ignored, and nothing goes over the
    /// network; the real client signs each request with the credentials and calls the CloudFront
    /// service.
    /// </summary>
    public class AmazonCloudFrontClient(string accessKey, string secretKey, AmazonCloudFrontConfig config)
    {
        private static readonly ConcurrentDictionary<string, Distribution> Distributions = new();

        public Task<ListDistributionsResponse> ListDistributionsAsync(ListDistributionsRequest request, CancellationToken cancellationToken = default)
        {
            var items = Distributions.Values.OrderBy(d => d.Id, StringComparer.Ordinal)
                .Select(d => new DistributionSummary { Id = d.Id, ARN = d.ARN, DomainName = d.DomainName, Status = d.Status });
            // Only MaxItems is applied, and the list never carries a marker for a further page,
            // unlike the service.
            if (int.TryParse(request.MaxItems, out var max)) items = items.Take(max);
            return Task.FromResult(new ListDistributionsResponse { DistributionList = new DistributionList { Items = items.ToList() } });
        }

        public Task<CreateDistributionResponse> CreateDistributionAsync(CreateDistributionRequest request, CancellationToken cancellationToken = default)
        {
            var config = request.DistributionConfig ?? throw new AmazonServiceException("DistributionConfig is required");
            if (config.Origins is null || config.Origins.Quantity != config.Origins.Items.Count || config.Origins.Quantity == 0)
                throw new AmazonServiceException("InconsistentQuantities: Origins.Quantity must match the origins given");
            if (config.DefaultCacheBehavior is null || config.Origins.Items.All(o => o.Id != config.DefaultCacheBehavior.TargetOriginId))
                throw new AmazonServiceException("NoSuchOrigin: the default cache behavior targets no origin of this distribution");

            // The service rejects a CallerReference it has already seen, but this stub creates a
            // new distribution for every request.
            var id = "E" + NewToken();
            var distribution = new Distribution
            {
                Id = id,
                ARN = $"arn:aws:cloudfront::{accessKey}:distribution/{id}",
                DomainName = $"d{id[1..].ToLowerInvariant()}.cloudfront.net",
                Status = "InProgress",
                DistributionConfig = config,
            };
            Distributions[id] = distribution;
            return Task.FromResult(new CreateDistributionResponse { Distribution = distribution, ETag = "E" + NewToken() });
        }

        public Task<CreateInvalidationResponse> CreateInvalidationAsync(CreateInvalidationRequest request, CancellationToken cancellationToken = default)
        {
            var distribution = Find(request.DistributionId);
            var paths = request.InvalidationBatch.Paths;
            if (paths.Quantity != paths.Items.Count)
                throw new AmazonServiceException("InconsistentQuantities: Paths.Quantity must match the paths given");

            var invalidation = new Invalidation { Id = "I" + NewToken(), Status = "InProgress", CreateTime = DateTime.UtcNow, InvalidationBatch = request.InvalidationBatch };
            distribution.Invalidations.Add(invalidation);
            return Task.FromResult(new CreateInvalidationResponse { Invalidation = invalidation });
        }

        /// <summary>
        /// The service also returns an ETag with the config, which this stub leaves out.
        /// </summary>
        public Task<GetDistributionConfigResponse> GetDistributionConfigAsync(GetDistributionConfigRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new GetDistributionConfigResponse { DistributionConfig = Find(request.Id).DistributionConfig });

        private static Distribution Find(string id) => Distributions.TryGetValue(id ?? "", out var distribution)
            ? distribution
            : throw new NoSuchDistributionException($"The specified distribution does not exist: {id}");

        private static string NewToken() => Convert.ToHexString(Guid.NewGuid().ToByteArray())[..13];
    }
}

namespace Amazon.CloudFront.Model
{
    public class NoSuchDistributionException(string message) : AmazonServiceException(message);

    public class ListDistributionsRequest { public string? MaxItems { get; set; } }
    public class ListDistributionsResponse { public DistributionList DistributionList { get; set; } = new(); }
    public class DistributionList { public List<DistributionSummary> Items { get; set; } = new(); }

    public class DistributionSummary
    {
        public string Id { get; set; } = "";
        public string ARN { get; set; } = "";
        public string DomainName { get; set; } = "";
        public string Status { get; set; } = "";
    }

    public class Distribution
    {
        public string Id { get; set; } = "";
        public string ARN { get; set; } = "";
        public string DomainName { get; set; } = "";
        public string Status { get; set; } = "";
        public DistributionConfig DistributionConfig { get; set; } = new();
        internal List<Invalidation> Invalidations { get; } = new();
    }

    public class DistributionConfig
    {
        public string CallerReference { get; set; } = "";
        public string Comment { get; set; } = "";
        public bool Enabled { get; set; }
        public Origins Origins { get; set; } = new();
        public DefaultCacheBehavior DefaultCacheBehavior { get; set; } = new();
        public PriceClass PriceClass { get; set; }
    }

    public class Origins
    {
        public int Quantity { get; set; }
        public List<Origin> Items { get; set; } = new();
    }

    public class Origin
    {
        public string Id { get; set; } = "";
        public string DomainName { get; set; } = "";
        public CustomOriginConfig? CustomOriginConfig { get; set; }
    }

    public class CustomOriginConfig
    {
        public int HTTPPort { get; set; }
        public int HTTPSPort { get; set; }
        public OriginProtocolPolicy OriginProtocolPolicy { get; set; }
    }

    public class DefaultCacheBehavior
    {
        public string TargetOriginId { get; set; } = "";
        public ViewerProtocolPolicy ViewerProtocolPolicy { get; set; }
        public TrustedSigners TrustedSigners { get; set; } = new();
        public ForwardedValues ForwardedValues { get; set; } = new();
        public long MinTTL { get; set; }
    }

    public class TrustedSigners
    {
        public bool Enabled { get; set; }
        public int Quantity { get; set; }
    }

    public class ForwardedValues
    {
        public bool QueryString { get; set; }
        public CookiePreference Cookies { get; set; } = new();
    }

    public class CookiePreference { public ItemSelection Forward { get; set; } }

    public class CreateDistributionRequest { public DistributionConfig? DistributionConfig { get; set; } }

    public class CreateDistributionResponse
    {
        public Distribution Distribution { get; set; } = new();
        public string ETag { get; set; } = "";
    }

    public class CreateInvalidationRequest
    {
        public string DistributionId { get; set; } = "";
        public InvalidationBatch InvalidationBatch { get; set; } = new();
    }

    public class InvalidationBatch
    {
        public Paths Paths { get; set; } = new();
        public string CallerReference { get; set; } = "";
    }

    public class Paths
    {
        public int Quantity { get; set; }
        public List<string> Items { get; set; } = new();
    }

    public class Invalidation
    {
        public string Id { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime CreateTime { get; set; }
        public InvalidationBatch InvalidationBatch { get; set; } = new();
    }

    public class CreateInvalidationResponse { public Invalidation Invalidation { get; set; } = new(); }
    public class GetDistributionConfigRequest { public string Id { get; set; } = ""; }
    public class GetDistributionConfigResponse { public DistributionConfig DistributionConfig { get; set; } = new(); }
}
