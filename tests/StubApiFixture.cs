using Microsoft.AspNetCore.Builder;

namespace StorePlugin.Tests;

/// <summary>Starts the stub Modrinth API with its shipped data on a loopback port and points the store at it.</summary>
public sealed class StubApiFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "http://127.0.0.1:0";

    public async Task InitializeAsync()
    {
        await StartAsync();
        BaseUrl = _app!.Urls.First();
        Environment.SetEnvironmentVariable("MODRINTH_API_BASE", BaseUrl);
    }

    public async Task StartAsync()
    {
        _app = StubApi.Create(["--urls", BaseUrl]);
        await _app.StartAsync();
    }

    public async Task StopAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }

    public Task DisposeAsync() => StopAsync();
}
