using TorroZo.Common.Kortex.Cdn;

namespace TorroZo.Services.Kortex.LoadBalancing;

/// <summary>The server the prediction engine recommends, how sure it is and why.</summary>
public class TrafficPrediction
{
    public CdnEdgeServer? RecommendedServer { get; set; }
    public double Confidence { get; set; }
    public string Reasoning { get; set; } = string.Empty;
    public DateTime PredictionTime { get; set; }
}
