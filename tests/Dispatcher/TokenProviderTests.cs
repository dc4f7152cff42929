/*
 * TokenProvider: the cached token and its two-minute renewal margin, forgetting a revoked device,
 * and the rotated credential. DeviceCredentialStore has a fixed place under LocalApplicationData,
 * so these tests run alone, with XDG_DATA_HOME pointed at a temporary folder meanwhile.
 */
using System.Net;
using CalsaZa.Dispatcher;

namespace CalsaZa.Tests.Dispatcher;

/// <summary>Points LocalApplicationData at a temporary folder while the collection runs.</summary>
public sealed class CredentialFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("calsaza-").FullName;

    public CredentialFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_root, recursive: true);
    }
}

/// <summary>Runs after the parallel collections, so nothing else sees the changed variable.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CredentialStoreCollection : ICollectionFixture<CredentialFolder>
{
    public const string Name = "credential store";
}

[Collection(CredentialStoreCollection.Name)]
public class TokenProviderTests
{
    private const string Address = "http://dispatcher.test";
    private readonly DeviceCredentialStore _store = new();
    private FakeHandler? _handler;

    public TokenProviderTests(CredentialFolder folder)
    {
        Assert.True(OperatingSystem.IsLinux(), "the store's folder is moved through XDG_DATA_HOME");
        _store.Clear();
    }

    private TokenProvider Provider(HttpStatusCode status = HttpStatusCode.OK)
    {
        _handler = new FakeHandler((_, _) => Task.FromResult(status == HttpStatusCode.OK
            ? FakeHandler.Answer(status, """{"access_token":"exchanged","expires_in":600}""")
            : FakeHandler.Answer(status, """{"title":"Рабочее место отключено","status":401}""", "application/problem+json")));
        var http = new HttpClient(_handler) { BaseAddress = new Uri(Address) };
        return new TokenProvider(_store, () => new DeviceApiClient(http));
    }

    private static ActivationResult Activation(int expiresIn) =>
        new(Guid.NewGuid(), "credential-1", "seeded", expiresIn, new Organization(null, "", "7707083893", "verified"));

    [Theory]
    [InlineData(900, "seeded", 0)]    // well before expiry: the activation's token is served
    [InlineData(100, "exchanged", 1)] // inside the margin: exchanged once, then that token is served
    public async Task Token_is_served_from_the_cache_until_two_minutes_before_expiry(int expiresIn, string expected, int exchanges)
    {
        using var tokens = Provider();
        tokens.AcceptActivation(Activation(expiresIn), Address);

        Assert.Equal(expected, await tokens.GetAccessTokenAsync());
        Assert.Equal(expected, await tokens.GetAccessTokenAsync());
        Assert.Equal(exchanges, _handler!.Bodies.Count);
    }

    [Fact]
    public async Task A_401_on_exchange_forgets_the_device_before_raising_DeviceRevoked()
    {
        using var tokens = Provider(HttpStatusCode.Unauthorized);
        tokens.AcceptActivation(Activation(60), Address);
        bool? activatedWhenRaised = null;
        tokens.DeviceRevoked += (_, _) => activatedWhenRaised = tokens.IsActivated;

        Assert.Null(await tokens.GetAccessTokenAsync());
        Assert.False(activatedWhenRaised);
        Assert.Null(_store.TryLoad());
    }

    [Fact]
    public async Task A_rotated_credential_is_the_one_exchanged_next()
    {
        using var tokens = Provider();
        var activation = Activation(60);
        tokens.AcceptActivation(activation, Address);
        tokens.AcceptRotatedCredential("credential-2");

        await tokens.GetAccessTokenAsync();

        Assert.Contains("\"credential\":\"credential-2\"", Assert.Single(_handler!.Bodies));
        Assert.Equal(new DeviceRegistration(activation.DeviceId, "credential-2", Address), _store.TryLoad());
    }
}
