namespace TorroZo.Common.Kortex.Models;

/// <summary>An edge function: its source and, once prepared by its runtime, its compiled form.</summary>
public class EdgeFunction
{
    public DbObjectId Id { get; set; } = DbObjectId.NewId();
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>The C# runtime's assembly bytes, or the JavaScript runtime's source.</summary>
    public object? CompiledCode { get; set; }
    public Dictionary<string, string> Configuration { get; set; } = new();
}

/// <summary>The request an edge function runs for.</summary>
public class EdgeFunctionContext
{
    public string Path { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public Dictionary<string, string> Headers { get; set; } = new();
    public string QueryString { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string ClientIp { get; set; } = string.Empty;
}

public class FunctionValidationResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
}
