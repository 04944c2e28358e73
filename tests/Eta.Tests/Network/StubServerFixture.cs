using EtaStubServers;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Eta.Tests.Network;

/// <summary>
/// Starts the local stand-in servers (stubs/EtaStubServers) once on a free 127.0.0.1 port, seeded from seed.json,
/// and points the ETA client at them (ETA_ID_BASE_URL, ETA_API_BASE_URL). Use with [Collection("stubs")].
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The real address is read back from Urls, and only
        // after StartAsync.
        _app = StubHost.Create(0, Path.Combine(AppContext.BaseDirectory, "seed.json"));
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
        // These are set for the whole process, and both the identity calls and the API calls go to
        // the same host.
        Environment.SetEnvironmentVariable("ETA_ID_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("ETA_API_BASE_URL", BaseUrl);
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}

[CollectionDefinition("stubs")]
public sealed class StubServerCollection : ICollectionFixture<StubServerFixture> { }
