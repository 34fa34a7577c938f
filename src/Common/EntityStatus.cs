namespace TorroZo;

/// <summary>Lifecycle status of a stored entity.</summary>
public enum EntityStatus
{
    Active,
    Inactive,
    active = Active
}
