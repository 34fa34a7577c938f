/*
 * Exercises the C# and JavaScript edge runtimes through the steps every edge function goes
 * through: validate the source, prepare the function, create an execution environment from it,
 * then execute it against a fixed request context. The Run helper performs the last three steps in
 * that order and disposes the environment afterwards, so each test supplies only source text and
 * checks the returned object. C# handlers return their own value, awaited when it is a task.
 * JavaScript handlers return a dictionary of status, body and headers, and a handler that throws,
 * loops or recurses without end comes back as a 500 response.
 */
using TorroZo.Common.Kortex.Models;
using TorroZo.Services.Kortex.EdgeComputing;

namespace TorroZo.Services.Kortex.Tests.EdgeComputing;

[Collection(ProgramCollection.Name)]
public class EdgeComputingTests(KortexFactory factory)
{
    private static readonly EdgeFunctionContext Context = new()
    {
        Path = "/edge/hello", Method = "GET", ClientIp = "203.0.113.7", QueryString = "?a=1",
        Headers = new() { ["User-Agent"] = "edge-test" },
    };

    private static async Task<object> Run(EdgeRuntime runtime, string code)
    {
        var function = new EdgeFunction { Name = "test", Code = code };
        // Preparation must come before the environment is created, and it is where bad C# source
        // is rejected with InvalidOperationException, as the compile-error test shows.
        await runtime.PrepareFunctionAsync(function);
        using var environment = await runtime.CreateExecutionEnvironmentAsync(function);
        // The result is awaited before the using declaration disposes the environment at the end
        // of Run.
        return await runtime.ExecuteAsync(environment, Context, CancellationToken.None);
    }

    [Fact]
    public async Task CSharp_function_is_validated_compiled_loaded_and_run_with_its_context()
    {
        var runtime = factory.Get<CSharpRuntime>();
        const string code = """
            using TorroZo.Common.Kortex.Models;
            public class EdgeFunction
            {
                public string Execute(EdgeFunctionContext context) => $"{context.Method} {context.Path} from {context.ClientIp} "
                    + System.Text.Json.JsonSerializer.Serialize(new { agent = context.Headers["User-Agent"], query = context.QueryString });
            }
            """;

        Assert.True((await runtime.ValidateCodeAsync(code)).IsValid);
        // The anonymous object serializes with its property names as declared, so the JSON part is
        // compared character for character.
        Assert.Equal("""GET /edge/hello from 203.0.113.7 {"agent":"edge-test","query":"?a=1"}""", await Run(runtime, code));

        // Its assembly is loaded into a context of its own, which disposing the environment unloads.
        var function = new EdgeFunction { Code = code };
        await runtime.PrepareFunctionAsync(function);
        // For this runtime the environment is a CSharpExecutionEnvironment, which exposes the
        // loaded assembly.
        using var environment = (CSharpExecutionEnvironment)await runtime.CreateExecutionEnvironmentAsync(function);
        Assert.True(environment.Assembly!.IsCollectible);
    }

    [Fact]
    public async Task CSharp_compile_errors_are_reported_and_an_async_Run_is_awaited()
    {
        var runtime = factory.Get<CSharpRuntime>();
        // The int method returns a string, so compilation fails, and ValidateCodeAsync reports it
        // as invalid rather than throwing.
        var invalid = await runtime.ValidateCodeAsync("public class EdgeFunction { public int Run(object c) => \"text\"; }");
        Assert.False(invalid.IsValid);
        Assert.StartsWith("Compilation errors: ", invalid.Message);
        // Whitespace-only source is invalid too.
        Assert.False((await runtime.ValidateCodeAsync(" ")).IsValid);
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.PrepareFunctionAsync(new EdgeFunction { Code = "class" }));

        // Run returns Task<int>, and the runtime awaits it, so the result is the boxed 42 rather
        // than the task.
        Assert.Equal(42, await Run(runtime, """
            public class EdgeFunction
            {
                public async System.Threading.Tasks.Task<int> Run(object context) { await System.Threading.Tasks.Task.Delay(1); return 42; }
            }
            """));
        // Source with no class named EdgeFunction fails at one of Run's steps with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(runtime, "public class Other { }"));
    }

    [Fact]
    public async Task JavaScript_function_runs_with_its_context_and_Response_helpers()
    {
        var runtime = factory.Get<JavaScriptRuntime>();
        const string code = """
            module.exports = function (context) {
                console.log('edge ' + context.path);
                return Response.json({ path: context.path, agent: context.headers['User-Agent'] }, 201);
            };
            """;

        Assert.True((await runtime.ValidateCodeAsync(code)).IsValid);
        var result = Assert.IsType<Dictionary<string, object>>(await Run(runtime, code));
        // The status arrives as a double (201d), since JavaScript numbers are doubles, and the
        // body is the JSON text rather than an object.
        Assert.Equal(201d, result["status"]);
        Assert.Equal("""{"path":"/edge/hello","agent":"edge-test"}""", result["body"]);
        Assert.Equal("application/json", Assert.IsType<Dictionary<string, object>>(result["headers"])["Content-Type"]);
        // console.log output reaches the program's logger with the "JS Console: " prefix, where
        // KortexFactory.Logs collects it.
        Assert.Contains("JS Console: edge /edge/hello", KortexFactory.Logs.Messages);
    }

    [Fact]
    public async Task JavaScript_module_handler_exported_as_default_runs()
    {
        var runtime = factory.Get<JavaScriptRuntime>();
        // The ES module form, export default, is accepted as well as module.exports.
        const string code = "export default function (context) { return Response.text('hi ' + context.method, 200); }";
        Assert.True((await runtime.ValidateCodeAsync(code)).IsValid);
        Assert.Equal("hi GET", Assert.IsType<Dictionary<string, object>>(await Run(runtime, code))["body"]);
    }

    [Fact]
    public async Task JavaScript_validation_errors()
    {
        var runtime = factory.Get<JavaScriptRuntime>();
        Assert.Equal("Code cannot be empty", (await runtime.ValidateCodeAsync("")).Message);
        // A script that exports no handler is rejected with this message.
        Assert.Equal("Function must export a handler", (await runtime.ValidateCodeAsync("return Response.text('x', 200);")).Message);
    }

    [Theory]
    [InlineData("module.exports = function () { throw new Error('boom'); };", "boom")]
    [InlineData("module.exports = function () { while (true) { } };", "timeout")]
    [InlineData("function f(n) { return f(n + 1); } module.exports = function () { return f(0); };", "recursion")]
    public async Task JavaScript_that_throws_or_loops_is_stopped_and_reported(string code, string reported)
    {
        // Serializing the result lets the test read status and body by name, whatever the result's
        // runtime type.
        var result = System.Text.Json.JsonSerializer.SerializeToElement(await Run(factory.Get<JavaScriptRuntime>(), code));
        // The 500 is read as a double, like the status of the JavaScript responses above.
        Assert.Equal(500, result.GetProperty("status").GetDouble());
        Assert.Contains(reported, result.GetProperty("body").GetString());
    }
}
