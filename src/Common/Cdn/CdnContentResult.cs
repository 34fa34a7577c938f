namespace TorroZo.Common.Kortex.Cdn;

/// <summary>Content the CDN delivered for a URL, and where it came from (cache, s3 or origin); no content when none had it.</summary>
public class CdnContentResult
{
    public string Url { get; set; } = string.Empty;
    public byte[]? Content { get; set; }
    public string? Source { get; set; }
}
