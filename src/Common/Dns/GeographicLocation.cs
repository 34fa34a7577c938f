namespace TorroZo.Common.Kortex.Dns;

/// <summary>Where an address is: country and continent codes, region and city names.</summary>
public class GeographicLocation
{
    public string? Country { get; set; }
    public string? Region { get; set; }
    public string? City { get; set; }
    public string? Continent { get; set; }
}
