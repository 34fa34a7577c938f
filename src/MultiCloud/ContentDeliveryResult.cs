namespace TorroZo.Services.Kortex.MultiCloud;
using Common.Kortex;

/// <summary>
///     Result of content delivery for a specific request path
/// </summary>
public class ContentDeliveryResult
{
    /// <summary>
    ///     Whether content delivery was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    ///     CDN URL for the requested content
    /// </summary>
    public string? CdnUrl { get; set; }

    /// <summary>
    ///     Selected cloud provider
    /// </summary>
    public CloudProvider SelectedProvider { get; set; }

    /// <summary>
    ///     Region of the selected provider
    /// </summary>
    public string? Region { get; set; }

    /// <summary>
    ///     Response time in milliseconds
    /// </summary>
    public double ResponseTime { get; set; }

    /// <summary>
    ///     Error message if delivery failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
