namespace TorroZo.Common.Kortex.Configuration;

/// <summary>A program of the platform (a neuron) and the client credentials it asks for configuration with.</summary>
public class NeuronApplication
{
    public string NeuronId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public List<string> RequiredScopes { get; set; } = new();
    public List<string> SupportedEnvironments { get; set; } = new();
    public bool IsActive { get; set; }
    public DateTime? LastAccessedAt { get; set; }
}

/// <summary>The stored configuration document of a neuron in one environment.</summary>
public class NeuronConfiguration
{
    public string NeuronId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string ConfigurationJson { get; set; } = "{}";
    public bool IsActive { get; set; }
    public int Version { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string UpdatedBy { get; set; } = string.Empty;
}

/// <summary>What a neuron sends to ask for its configuration.</summary>
public class ConfigurationRequest
{
    public string NeuronId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public List<string> RequestedSections { get; set; } = new();
}

/// <summary>The answer to a configuration request.</summary>
public class ConfigurationResponse
{
    public string NeuronId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public object? Configuration { get; set; }
    public int Version { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ConfigurationValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
    public NeuronApplication? NeuronApplication { get; set; }
}
