/*
 * Compiles user-supplied C# source with Roslyn into an in-memory library, loads it into a
 * collectible AssemblyLoadContext and invokes a method on a class named EdgeFunction by
 * reflection. InitializeAsync must run first, because every compilation made by ValidateCodeAsync
 * and PrepareFunctionAsync uses the shared _references list. PrepareFunctionAsync stores the
 * emitted bytes on the function, CreateExecutionEnvironmentAsync loads those bytes, and
 * ExecuteAsync finds and calls the entry method. Disposing the environment unloads the loaded
 * assembly, and disposing the runtime empties the reference list.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Models;

namespace TorroZo.Services.Kortex.EdgeComputing;

public class CSharpRuntime : EdgeRuntime
{
    /// <summary>
    /// Metadata references shared by every compilation; the list stays empty until InitializeAsync
    /// fills it, and source compiled against an empty list cannot resolve even System.Object.
    /// </summary>
    private readonly List<MetadataReference> _references = new();

    public CSharpRuntime(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// Each call appends another full set of references, so calling this twice leaves every
    /// assembly listed twice.
    /// </summary>
    public override async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing C# runtime...");

        // Add core references
        _references.Add(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));
        _references.Add(MetadataReference.CreateFromFile(typeof(Console).Assembly.Location));
        _references.Add(MetadataReference.CreateFromFile(typeof(System.Text.Json.JsonSerializer).Assembly.Location));
        // The function is handed an EdgeFunctionContext
        _references.Add(MetadataReference.CreateFromFile(typeof(EdgeFunctionContext).Assembly.Location));
        // The reference facades those assemblies' types are exposed through (the context's Dictionary among them)
        foreach (var facade in new[] { "System.Runtime", "System.Collections" })
            _references.Add(MetadataReference.CreateFromFile(Assembly.Load(facade).Location));
        
        // Awaits a completed task only so the method can be async; no real asynchronous work
        // happens here.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Compiles without emitting, and only errors count, so code with warnings still passes; two
    /// errors "a" and "b" give the message "Compilation errors: a; b". Exceptions become an invalid
    /// result instead of propagating.
    /// </summary>
    public override async Task<FunctionValidationResult> ValidateCodeAsync(string code)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(code))
                return new FunctionValidationResult { IsValid = false, Message = "Code cannot be empty" };

            var compilation = CreateCompilation(code);
            var diagnostics = compilation.GetDiagnostics()
                .Where(d => d.Severity == DiagnosticSeverity.Error)
                .ToList();

            if (diagnostics.Any())
            {
                var errors = string.Join("; ", diagnostics.Select(e => e.GetMessage()));
                return new FunctionValidationResult 
                { 
                    IsValid = false, 
                    Message = $"Compilation errors: {errors}" 
                };
            }

            return new FunctionValidationResult { IsValid = true };
        }
        catch (Exception ex)
        {
            return new FunctionValidationResult 
            { 
                IsValid = false, 
                Message = $"Validation error: {ex.Message}" 
            };
        }
    }

    /// <summary>
    /// Emits the assembly into memory; on failure every diagnostic is joined into the message,
    /// warnings included, because result.Diagnostics is not filtered by severity. The failure is
    /// logged and rethrown to the caller.
    /// </summary>
    public override async Task PrepareFunctionAsync(EdgeFunction function)
    {
        try
        {
            var compilation = CreateCompilation(function.Code);
            using var ms = new MemoryStream();
            var result = compilation.Emit(ms);

            if (!result.Success)
            {
                var errors = string.Join("; ", result.Diagnostics.Select(d => d.GetMessage()));
                throw new InvalidOperationException($"Compilation failed: {errors}");
            }

            ms.Seek(0, SeekOrigin.Begin);
            // CompiledCode holds the raw assembly bytes, which CreateExecutionEnvironmentAsync
            // casts back to byte[].
            function.CompiledCode = ms.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to prepare C# function {Name}", function.Name);
            throw;
        }
        
        await Task.CompletedTask;
    }

    public override async Task<EdgeExecutionEnvironment> CreateExecutionEnvironmentAsync(EdgeFunction function)
    {
        // The function is loaded into a collectible context of its own, which the environment's
        // Dispose unloads; it still runs in this process, with its rights and no time or memory limit
        var loadContext = new AssemblyLoadContext(function.Name, isCollectible: true);
        // PrepareFunctionAsync must have run first: a null CompiledCode, or anything that is not a
        // byte array, makes this cast throw.
        var assembly = loadContext.LoadFromStream(new MemoryStream((byte[])function.CompiledCode!));
        
        // The environment keeps the load context so that its Dispose can unload the assembly.
        return new CSharpExecutionEnvironment
        {
            FunctionId = function.Id,
            Runtime = "csharp",
            CompiledCode = function.CompiledCode,
            Configuration = function.Configuration,
            Assembly = assembly,
            LoadContext = loadContext
        };
    }

    public override async Task<object> ExecuteAsync(EdgeExecutionEnvironment environment, EdgeFunctionContext context, CancellationToken cancellationToken)
    {
        try
        {
            var csharpEnv = (CSharpExecutionEnvironment)environment;
            var assembly = csharpEnv.Assembly;

            // Find the main function class
            var functionType = assembly.GetTypes()
                .FirstOrDefault(t => t.Name == "EdgeFunction");

            if (functionType == null)
                throw new InvalidOperationException("EdgeFunction class not found");

            // Only public methods are found, and Execute is preferred over Run; overloads sharing
            // the name make GetMethod throw AmbiguousMatchException.
            var executeMethod = functionType.GetMethod("Execute") 
                ?? functionType.GetMethod("Run");

            if (executeMethod == null)
                throw new InvalidOperationException("Execute or Run method not found");

            // A new instance per call needs a public parameterless constructor, so instance fields
            // do not carry over between calls, though static fields last while the assembly stays
            // loaded.
            var instance = Activator.CreateInstance(functionType);
            // The context is passed as the only argument, so the entry method must take exactly
            // one parameter that accepts it.
            var result = executeMethod.Invoke(instance, new object[] { context });

            // The Result property is read by reflection because the generic Task<T> type is
            // unknown here; where the task's runtime type has no Result property, null is
            // returned.
            if (result is Task task)
            {
                await task;
                return task.GetType().GetProperty("Result")?.GetValue(task);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Failures are logged and rethrown, whereas the JavaScript runtime converts them into
            // result objects.
            _logger.LogError(ex, "C# execution failed");
            throw;
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits, so each compilation gets a distinct assembly name such
    /// as EdgeFunction_ followed by 32 hex characters, which lets repeated builds of one function
    /// load side by side.
    /// </summary>
    private CSharpCompilation CreateCompilation(string code)
    {
        var syntaxTree = CSharpSyntaxTree.ParseText(code);
        return CSharpCompilation.Create(
            $"EdgeFunction_{Guid.NewGuid():N}",
            new[] { syntaxTree },
            _references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
        );
    }

    /// <summary>
    /// Clearing the references means any compilation after this has none until InitializeAsync runs
    /// again.
    /// </summary>
    public override void Dispose()
    {
        _references.Clear();
    }
}

/// <summary>
/// Carries the loaded assembly and the context that owns it, from CreateExecutionEnvironmentAsync
/// to ExecuteAsync and Dispose.
/// </summary>
public class CSharpExecutionEnvironment : EdgeExecutionEnvironment
{
    public Assembly? Assembly { get; set; }
    public AssemblyLoadContext? LoadContext { get; set; }

    /// <summary>
    /// Unload only begins unloading; the assembly is collected once nothing references its types or
    /// the Assembly object.
    /// </summary>
    public override void Dispose()
    {
        LoadContext?.Unload();
    }
}
