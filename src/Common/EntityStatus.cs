namespace TorroZo;

/// <summary>Lifecycle status of a stored entity.</summary>
public enum EntityStatus
{
    Active,
    Inactive,
    /// <summary>Stored, waiting to be applied (proxy configurations picked up by polling).</summary>
    Pending,
    active = Active
}
