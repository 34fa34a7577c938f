namespace TorroZo.Common.Kortex.Dns;

/// <summary>How a target is picked; Weighted and HealthBased are the DNS code's names for the same strategies.</summary>
public enum LoadBalancingStrategy
{
    RoundRobin,
    WeightedRoundRobin,
    Geographic,
    Healthy,
    Weighted = WeightedRoundRobin,
    HealthBased = Healthy
}
