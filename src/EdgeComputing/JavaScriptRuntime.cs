/*
 * Runs JavaScript edge functions in the Jint interpreter on a thread-pool thread, with a time
 * limit, a memory limit and a recursion limit. Preparation only copies the source; each execution
 * builds a fresh engine, exposes context, console and Response globals, wraps the code so that an
 * exported handler is called with the context, and converts the JavaScript result into .NET
 * dictionaries, lists and primitives. Failures are turned into status-500 JSON result objects
 * instead of thrown exceptions, and nothing is kept between executions.
 */
using Jint;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Models;

namespace TorroZo.Services.Kortex.EdgeComputing;

public class JavaScriptRuntime : EdgeRuntime
{
    public JavaScriptRuntime(ILogger logger) : base(logger)
    {
    }

    public override async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing JavaScript runtime...");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Validation is purely textual: nothing parses the code, and any occurrence of the substring
    /// "export", even inside a comment or a string, lets it pass.
    /// </summary>
    public override async Task<FunctionValidationResult> ValidateCodeAsync(string code)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(code))
                return new FunctionValidationResult { IsValid = false, Message = "Code cannot be empty" };

            // Basic validation - check for common CloudFlare Worker patterns
            if (!code.Contains("module.exports") && !code.Contains("export"))
                return new FunctionValidationResult { IsValid = false, Message = "Function must export a handler" };

            return new FunctionValidationResult { IsValid = true };
        }
        catch (Exception ex)
        {
            return new FunctionValidationResult { IsValid = false, Message = $"Validation error: {ex.Message}" };
        }
    }

    /// <summary>
    /// CompiledCode ends up holding the source string itself, which ExecuteAsync reads back with
    /// ToString.
    /// </summary>
    public override async Task PrepareFunctionAsync(EdgeFunction function)
    {
        // For JavaScript, no compilation needed - just store the code
        function.CompiledCode = function.Code;
        await Task.CompletedTask;
    }

    public override async Task<EdgeExecutionEnvironment> CreateExecutionEnvironmentAsync(EdgeFunction function)
    {
        return new JavaScriptExecutionEnvironment
        {
            FunctionId = function.Id,
            Runtime = "javascript",
            CompiledCode = function.CompiledCode,
            Configuration = function.Configuration
        };
    }

    public override async Task<object> ExecuteAsync(EdgeExecutionEnvironment environment, EdgeFunctionContext context, CancellationToken cancellationToken)
    {
        try
        {
            // A null CompiledCode becomes an empty string, so it takes the warning branch instead
            // of throwing.
            var code = ((JavaScriptExecutionEnvironment)environment).CompiledCode?.ToString() ?? "";
            if (string.IsNullOrEmpty(code))
            {
                _logger.LogWarning("No JavaScript code provided for execution");
                return CreateErrorResult("No JavaScript code provided");
            }

            // Execute JavaScript using Jint
            return await ExecuteJavaScriptWithJintAsync(code, context, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "JavaScript execution failed: {Error}", ex.Message);
            return CreateErrorResult($"JavaScript execution failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Task.Run keeps interpretation off the caller's thread; the token only stops the work if it
    /// is cancelled before the work starts, because the engine itself is never given it.
    /// </summary>
    private async Task<object> ExecuteJavaScriptWithJintAsync(string code, EdgeFunctionContext context, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Create Jint engine with timeout
                var engine = new Jint.Engine(options =>
                {
                    options.TimeoutInterval(TimeSpan.FromSeconds(5)); // 5 second timeout
                    options.LimitMemory(10000000); // 10MB limit
                    options.LimitRecursion(50); // Limit recursion depth
                });

                // Set up global context for JavaScript
                engine.SetValue("context", new
                {
                    path = context.Path,
                    method = context.Method,
                    headers = context.Headers,
                    queryString = context.QueryString,
                    body = context.Body,
                    clientIp = context.ClientIp,
                    timestamp = DateTime.UtcNow
                });

                // Add console logging
                engine.SetValue("console", new
                {
                    log = new Action<object>(message => _logger.LogInformation("JS Console: {Message}", message?.ToString() ?? "null")),
                    error = new Action<object>(message => _logger.LogError("JS Console Error: {Message}", message?.ToString() ?? "null")),
                    warn = new Action<object>(message => _logger.LogWarning("JS Console Warning: {Message}", message?.ToString() ?? "null"))
                });

                // Add CloudFlare Worker-style Response object
                engine.SetValue("Response", new
                {
                    json = new Func<object, int, object>((data, status) => new
                    {
                        status = status,
                        body = JsonSerializer.Serialize(data),
                        headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" }
                    }),
                    text = new Func<string, int, object>((text, status) => new
                    {
                        status = status,
                        body = text,
                        headers = new Dictionary<string, string> { ["Content-Type"] = "text/plain" }
                    }),
                    html = new Func<string, int, object>((html, status) => new
                    {
                        status = status,
                        body = html,
                        headers = new Dictionary<string, string> { ["Content-Type"] = "text/html" }
                    })
                });

                // Code with export declarations is an ES module, which cannot sit in the function body
                // below: it is loaded as a module, and its default export is the handler
                if (Regex.IsMatch(code, @"^\s*export\b", RegexOptions.Multiline))
                {
                    // The module is registered under the name "function" and its namespace is
                    // exposed as __module; the source is then replaced so that the wrapper assigns
                    // the default export to module.exports, and without a default export no
                    // handler is called.
                    engine.Modules.Add("function", code);
                    engine.SetValue("__module", engine.Modules.Import("function"));
                    code = "module.exports = __module.default;";
                }

                // Wrap the JavaScript code in a CloudFlare Workers-style execution context; a handler it
                // exports through module.exports is called with the context
                var wrappedCode = $@"
(function() {{
    var module = {{ exports: {{}} }}, exports = module.exports;
    try {{
        {code}
        return typeof module.exports === 'function' ? module.exports(context) : undefined;
    }} catch (error) {{
        return Response.json({{ error: error.message }}, 500);
    }}
}})();";

                // Execute the JavaScript code
                var result = engine.Evaluate(wrappedCode);

                // Convert result to appropriate format
                if (result.IsNull() || result.IsUndefined())
                {
                    // A handler that returns nothing, or code that exports no function, yields the
                    // default 200 success result.
                    return CreateDefaultResult(context);
                }

                // If result is an object (like our Response objects), extract it
                if (result.IsObject())
                {
                    // Only the top-level own properties are copied, with each value converted
                    // recursively and null entries skipped; an array result also lands here, since
                    // arrays are objects, and comes back keyed by property name.
                    var responseObj = result.AsObject();
                    var convertedResult = new Dictionary<string, object>();
                    
                    foreach (var prop in responseObj.GetOwnProperties())
                    {
                        var value = prop.Value?.Value;
                        if (value != null)
                        {
                            convertedResult[prop.Key.ToString()] = ConvertJintValue(value);
                        }
                    }
                    
                    return convertedResult;
                }

                // For simple values, return them directly
                return ConvertJintValue(result);
            }
            catch (Jint.Runtime.JavaScriptException jsEx)
            {
                // A JavaScript value thrown outside the wrapper's try, or rethrown out of its
                // catch, arrives here.
                _logger.LogError("JavaScript runtime error: {Error}", jsEx.Message);
                return CreateErrorResult($"JavaScript error: {jsEx.Message}");
            }
            catch (TimeoutException)
            {
                _logger.LogError("JavaScript execution timeout");
                return CreateErrorResult("JavaScript execution timeout");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "JavaScript execution error: {Error}", ex.Message);
                return CreateErrorResult($"Execution error: {ex.Message}");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The checks run in order, so arrays are caught before the general object case. Numbers always
    /// come back as double, so 200 becomes 200.0, and anything not matched, such as a symbol, falls
    /// through to its string form.
    /// </summary>
    private object ConvertJintValue(Jint.Native.JsValue value)
    {
        if (value.IsNull() || value.IsUndefined())
            return null!;
        
        if (value.IsBoolean())
            return value.AsBoolean();
        
        if (value.IsNumber())
            return value.AsNumber();
        
        if (value.IsString())
            return value.AsString();
        
        if (value.IsArray())
        {
            var array = value.AsArray();
            var result = new List<object>();
            for (uint i = 0; i < array.Length; i++)
            {
                // Indexes are read by their string keys; a hole yields undefined rather than C#
                // null, so it passes the null check and is added as a null entry.
                var item = array.Get(i.ToString());
                if (item != null)
                    result.Add(ConvertJintValue(item));
            }
            return result;
        }
        
        if (value.IsObject())
        {
            var jsObject = value.AsObject();
            var result = new Dictionary<string, object>();
            foreach (var prop in jsObject.GetOwnProperties())
            {
                var propValue = prop.Value?.Value;
                if (propValue != null)
                    result[prop.Key.ToString()] = ConvertJintValue(propValue);
            }
            return result;
        }
        
        return value.ToString();
    }

    /// <summary>
    /// The success response used when a script produces no value: status 200 with a JSON body
    /// echoing the request path and method.
    /// </summary>
    private object CreateDefaultResult(EdgeFunctionContext context)
    {
        return new
        {
            status = 200,
            body = JsonSerializer.Serialize(new
            {
                message = "Edge function executed successfully",
                timestamp = DateTime.UtcNow,
                path = context.Path,
                method = context.Method
            }),
            headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" }
        };
    }

    /// <summary>
    /// Every failure path ends here: status 500 with the message and the current UTC time in a JSON
    /// body.
    /// </summary>
    private object CreateErrorResult(string errorMessage)
    {
        return new
        {
            status = 500,
            body = JsonSerializer.Serialize(new
            {
                error = errorMessage,
                timestamp = DateTime.UtcNow
            }),
            headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" }
        };
    }

    /// <summary>
    /// The runtime holds no resources; each engine lives only for one execution.
    /// </summary>
    public override void Dispose()
    {
    }
}

/// <summary>
/// The JavaScript environment carries only the source text in CompiledCode; no engine is assigned
/// to it by the runtime.
/// </summary>
public class JavaScriptExecutionEnvironment : EdgeExecutionEnvironment
{
    public object Engine { get; set; }

    public override void Dispose()
    {
    }
}
