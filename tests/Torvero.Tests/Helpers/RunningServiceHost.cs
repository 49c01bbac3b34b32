using Microsoft.Extensions.Hosting;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// The service host as Program builds it, on a pipe and data directory of its own, for each test.
/// </summary>
public abstract class RunningServiceHost : IAsyncLifetime
{
    protected readonly string pipeName = "Torvero.Tests." + Guid.NewGuid().ToString("N");
    protected readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "torvero-tests-" + Guid.NewGuid().ToString("N"));
    protected IHost host = null!;

    public Task InitializeAsync()
    {
        host = Program.CreateHost([], pipeName, dataDirectory);
        return host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }
}
