/*
 * Exercises the configuration program end to end: the settings store with its cache, the
 * per-neuron management service behind the HTTP endpoint, and the client that fetches remote
 * configuration and merges it over local values. Every test resolves services from one shared
 * KortexFactory, so each test works under its own set, neuron or zone names and leaves the seeded
 * "api" and "kortex" neurons as they are. Requests to the management service pass a chain of
 * checks on client ID, neuron ID, secret, environment and active flag, and the first check that
 * fails becomes the error message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Data.Repositories.Kortex.Configuration;
using TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.Tests.Configuration;

/// <summary>
/// The collection attribute puts these tests on the same factory instance as the other program
/// tests, so anything stored here is visible to them and the reverse.
/// </summary>
[Collection(ProgramCollection.Name)]
public class ConfigurationTests(KortexFactory factory)
{
    /// <summary>
    /// Builds a request with the credentials of the seeded "api" neuron in Development; the
    /// sections given here are copied into RequestedSections, and an empty call asks for the whole
    /// configuration.
    /// </summary>
    private static ConfigurationRequest ApiRequest(params string[] sections) => new()
    {
        NeuronId = "api", Environment = "Development", ClientId = "oe-api",
        ClientSecret = "local-client-secret", RequestedSections = [.. sections]
    };

    [Fact]
    public async Task Settings_sets_are_written_read_listed_and_deleted_per_environment_and_application()
    {
        // Values are keyed by set name, key, environment and application, so the UAT "name" below
        // never shows up when reading Production.
        var store = factory.Get<ConfigurationService>();
        await store.SetConfigurationValueAsync("test.store", "port", "8080", ConfigurationType.Number, "Production", "web");
        await store.SetConfigurationValueAsync("test.store", "secure", "true", ConfigurationType.Boolean, "Production", "web");
        await store.SetConfigurationValueAsync("test.store", "name", "uat", ConfigurationType.String, "UAT", "web");

        // The Number value stored as the text "8080" comes back as an int through the typed
        // overload.
        Assert.Equal(8080, await store.GetConfigurationValueAsync<int>("test.store", "port", "Production", "web"));
        Assert.Equal("uat", await store.GetConfigurationValueAsync("test.store", "name", "UAT", "web"));
        // "name" exists only in the UAT set, so the Production read finds no value and returns
        // null rather than falling back to another environment.
        Assert.Null(await store.GetConfigurationValueAsync("test.store", "name", "Production", "web"));
        var all = await store.GetConfigurationDictionaryAsync("test.store", "Production", "web");
        // In the dictionary view a Number is a double (8080d) and a Boolean is a bool, not the
        // stored strings.
        Assert.Equal(8080d, all["port"]);
        Assert.Equal(true, all["secure"]);
        // The JSON view with the key list ["port"] renders the value as the JSON string "8080",
        // not as a number.
        var json = JsonDocument.Parse(await store.GetConfigurationJsonAsync("test.store", "Production", "web", ["port"]));
        Assert.Equal("8080", json.RootElement.GetProperty("port").GetString());
        // Only the Production set is listed for Production/web even though a UAT set with the same
        // name exists.
        Assert.Single(await store.GetAllConfigurationSetsAsync("Production", "web"), s => s.Name == "test.store");

        // Writing an existing key replaces its value; the next read sees 9090, so a write is not
        // hidden behind the cache.
        await store.SetConfigurationValueAsync("test.store", "port", "9090", ConfigurationType.Number, "Production", "web");
        Assert.Equal(9090, await store.GetConfigurationValueAsync<int>("test.store", "port", "Production", "web"));

        // Deleting removes only the Production/web set; the UAT set survives, as the next two
        // assertions show.
        await store.DeleteConfigurationSetAsync("test.store", "Production", "web");
        Assert.Null(await store.GetConfigurationSetAsync("test.store", "Production", "web"));
        Assert.NotNull(await store.GetConfigurationSetAsync("test.store", "UAT", "web"));
    }

    [Fact]
    public async Task Typed_values_fall_back_to_the_default_when_missing_or_unconvertible()
    {
        var store = factory.Get<ConfigurationService>();
        // No environment or application arguments are passed here, so these values go to the
        // service's default scope. "abc" is accepted at write time even though the type is Number.
        await store.SetConfigurationValueAsync("test.typed", "minutes", "abc", ConfigurationType.Number);
        await store.SetConfigurationValueAsync("test.typed", "ratio", "0.5", ConfigurationType.Number);
        await store.SetConfigurationValueAsync("test.typed", "hosts", "[\"a\",\"b\"]", ConfigurationType.Json);

        // Reading "abc" as int fails to convert and yields default(int), 0, instead of throwing.
        // The same 0 comes back for a key that is missing and for a set that does not exist.
        Assert.Equal(0, await store.GetConfigurationValueAsync<int>("test.typed", "minutes"));
        Assert.Equal(0, await store.GetConfigurationValueAsync<int>("test.typed", "missing"));
        Assert.Equal(0, await store.GetConfigurationValueAsync<int>("test.none", "minutes"));
        Assert.Equal(0.5, await store.GetConfigurationValueAsync<double>("test.typed", "ratio"));
        // A Json-typed value is deserialized into the requested type, here a string array.
        Assert.Equal(["a", "b"], (await store.GetConfigurationValueAsync<string[]>("test.typed", "hosts"))!);
    }

    [Fact]
    public async Task Invalidating_a_set_reads_back_a_change_made_elsewhere_in_the_store()
    {
        var store = factory.Get<ConfigurationService>();
        await store.SetConfigurationValueAsync("test.invalidate", "mode", "old");
        Assert.Equal("old", await store.GetConfigurationValueAsync("test.invalidate", "mode"));

        var repository = factory.Get<ConfigurationRepository>();
        // Changes the set through the repository, outside the service, so the service's cached
        // copy is now stale.
        var stored = (await repository.GetConfigurationSetByNameAsync("test.invalidate"))!;
        stored.SetValue("mode", "new", ConfigurationType.String);
        await repository.UpdateConfigurationSetAsync(stored);
        // The service still answers "old" from its cache; a direct store change stays invisible
        // until the cache is invalidated.
        Assert.Equal("old", await store.GetConfigurationValueAsync("test.invalidate", "mode"));

        // Invalidating by set name drops the cached entry, so the next read goes to the store and
        // returns "new".
        await store.InvalidateCacheAsync("test.invalidate");
        Assert.Equal("new", await store.GetConfigurationValueAsync("test.invalidate", "mode"));
    }

    [Fact]
    public async Task Program_serves_a_seeded_neuron_its_default_configuration_by_section()
    {
        using var http = factory.CreateClient();
        // "Unknown" names no section of the stored configuration and is silently skipped instead
        // of failing the request.
        var response = await http.PostAsJsonAsync("/api/configuration/get", ApiRequest("OpenIddict", "Unknown"));
        var body = (await response.Content.ReadFromJsonAsync<ConfigurationResponse>())!;

        Assert.True(body.Success, body.ErrorMessage);
        var configuration = (JsonElement)body.Configuration!;
        // Only the matching section appears as a top-level property of the returned configuration.
        Assert.Equal(["OpenIddict"], configuration.EnumerateObject().Select(p => p.Name));
        Assert.Equal("/connect/token", configuration.GetProperty("OpenIddict").GetProperty("Endpoints").GetProperty("Token").GetString());
        var stored = await factory.Get<ConfigurationManagementRepository>().GetConfigurationAsync("api", "Development");
        // The response carries the version of the stored configuration row, so a client can
        // compare versions with the store.
        Assert.Equal(body.Version, stored!.Version);
        // Serving a request stamps LastAccessedAt on the neuron record.
        Assert.NotNull((await factory.Get<NeuronApplicationRepository>().GetNeuronAsync("api"))!.LastAccessedAt);
        // Another seeded neuron sharing the client ID is served too.
        var kortex = ApiRequest();
        // The request keeps the "oe-api" credentials and changes only the neuron ID.
        kortex.NeuronId = "kortex";
        var served = await factory.Get<ConfigurationManagementService>().GetConfigurationAsync(kortex);
        Assert.True(served.Success, served.ErrorMessage);
    }

    [Fact]
    public async Task Stored_configuration_is_served_whole_or_by_case_sensitive_sections()
    {
        var neurons = factory.Get<NeuronApplicationRepository>();
        // A neuron of this test's own, limited to UAT, so the checks below do not depend on the
        // seeded data.
        await neurons.SaveNeuronAsync(new NeuronApplication
        {
            NeuronId = "test-sections", ClientId = "test-sections-client", ClientSecret = "s",
            SupportedEnvironments = ["UAT"], IsActive = true
        });
        await factory.Get<ConfigurationManagementRepository>().SaveConfigurationAsync(new NeuronConfiguration
        {
            NeuronId = "test-sections", Environment = "UAT", ConfigurationJson = "{\"Server\":{\"Port\":1},\"Other\":2}"
        });
        var management = factory.Get<ConfigurationManagementService>();
        // Serializes the returned configuration back to a JSON string so the assertions can
        // compare exact text.
        async Task<string> Get(params string[] sections) => JsonSerializer.Serialize((await management.GetConfigurationAsync(new ConfigurationRequest
        {
            NeuronId = "test-sections", Environment = "UAT", ClientId = "test-sections-client", ClientSecret = "s", RequestedSections = [.. sections]
        })).Configuration);

        // With no sections requested, the stored JSON comes back whole and in its original shape.
        Assert.Equal("{\"Server\":{\"Port\":1},\"Other\":2}", await Get());
        // "server" does not match the stored "Server" key, so only "Other" is returned: section
        // names are matched case-sensitively.
        Assert.Equal("{\"Other\":2}", await Get("Other", "server"));
    }

    /// <summary>
    /// Each row breaks exactly one rule. The second row pairs the "api" client with another
    /// neuron's ID and is refused by the ID check, while the last row passes every check except the
    /// active flag.
    /// </summary>
    [Theory]
    [InlineData("nobody", "api", "local-client-secret", "Development", "Neuron application with client ID 'nobody' not found")]
    [InlineData("oe-api", "test-inactive", "local-client-secret", "Development", "Neuron ID mismatch. Expected 'api', got 'test-inactive'")]
    [InlineData("oe-api", "api", "wrong", "Development", "Invalid client secret")]
    [InlineData("oe-api", "api", "local-client-secret", "Staging", "Environment 'Staging' is not supported for neuron 'api'")]
    [InlineData("test-inactive-client", "test-inactive", "s", "Development", "Neuron 'test-inactive' is not active")]
    public async Task Refused_requests_get_the_reason_and_no_configuration(string clientId, string neuronId, string secret, string environment, string error)
    {
        // The inactive neuron is saved again for every row. Saving is expected to overwrite, so
        // repeated runs do not fail on a duplicate.
        await factory.Get<NeuronApplicationRepository>().SaveNeuronAsync(new NeuronApplication
        {
            NeuronId = "test-inactive", ClientId = "test-inactive-client", ClientSecret = "s",
            SupportedEnvironments = ["Development"], IsActive = false
        });
        var response = await factory.Get<ConfigurationManagementService>().GetConfigurationAsync(new ConfigurationRequest
        {
            NeuronId = neuronId, Environment = environment, ClientId = clientId, ClientSecret = secret
        });

        // A refusal comes back as an unsuccessful response rather than an exception, with no
        // configuration and the reason in ErrorMessage.
        Assert.False(response.Success);
        Assert.Null(response.Configuration);
        Assert.Equal(error, response.ErrorMessage);
    }

    [Fact]
    public async Task Client_fetches_from_the_program_and_merges_remote_values_over_local_ones()
    {
        var client = factory.Get<ConfigurationClientService>();
        // Goes over HTTP to the program hosted by the factory and asks for a single section.
        var fetched = await client.FetchConfigurationAsync(["OpenIddict"]);
        Assert.True(fetched!.Success, fetched.ErrorMessage);

        var merged = await client.FetchAndMergeConfigurationAsync();
        // Remote sections are flattened into configuration keys under the "torrozo:" prefix, so
        // the endpoint path becomes "torrozo:OpenIddict:Endpoints:Token".
        Assert.Equal("/connect/token", merged["torrozo:OpenIddict:Endpoints:Token"]);
        // Array elements flatten to numeric path segments (":0:"), and the expected secret is the
        // value of the test settings.
        Assert.Equal("local-core-client-secret", merged["torrozo:OpenIddict:Applications:0:ClientSecret"]);
        // Local keys with no remote counterpart, such as the database connection string, pass
        // through the merge unchanged.
        Assert.Equal(KortexFactory.Settings["ConnectionStrings:Database"], merged["ConnectionStrings:Database"]);
    }

    [Fact]
    public async Task Client_keeps_the_local_configuration_when_the_server_cannot_be_reached()
    {
        // Overlays the server address with port 1 on localhost, where the test expects nothing to
        // be listening.
        var local = new ConfigurationBuilder()
            .AddConfiguration(factory.Get<IConfiguration>())
            .AddInMemoryCollection(new Dictionary<string, string?> { ["torrozo:platform:kortexServer"] = "localhost:1" })
            .Build();
        // Resolves the client's other dependencies from the factory's container but gives it a
        // fresh HttpClient and the overlaid configuration.
        var client = ActivatorUtilities.CreateInstance<ConfigurationClientService>(factory.Services, new HttpClient(), local);

        // A failed connection makes the fetch return null rather than throw.
        Assert.Null(await client.FetchConfigurationAsync());
        // When nothing can be fetched, the merge hands back the very same local configuration
        // object instead of a copy.
        Assert.Same(local, await client.FetchAndMergeConfigurationAsync());
    }
}
