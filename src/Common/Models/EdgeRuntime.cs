using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Kortex.Models;

/// <summary>A language runtime for edge functions: checks, prepares, loads and runs a function's code.</summary>
public abstract class EdgeRuntime(ILogger logger) : IDisposable
{
    protected readonly ILogger _logger = logger;

    public abstract Task InitializeAsync();
    public abstract Task<FunctionValidationResult> ValidateCodeAsync(string code);
    /// <summary>Turns the function's Code into its CompiledCode.</summary>
    public abstract Task PrepareFunctionAsync(EdgeFunction function);
    public abstract Task<EdgeExecutionEnvironment> CreateExecutionEnvironmentAsync(EdgeFunction function);
    public abstract Task<object> ExecuteAsync(EdgeExecutionEnvironment environment, EdgeFunctionContext context, CancellationToken cancellationToken);

    public virtual void Dispose() { }
}

/// <summary>A prepared function loaded by its runtime, ready to run.</summary>
public class EdgeExecutionEnvironment : IDisposable
{
    public DbObjectId FunctionId { get; set; }
    public string Runtime { get; set; } = string.Empty;
    public object? CompiledCode { get; set; }
    public Dictionary<string, string> Configuration { get; set; } = new();

    public virtual void Dispose() { }
}
