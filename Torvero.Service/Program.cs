using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torvero.Service;

/// <summary>
/// Runs as the Windows service TorveroAnyTLS, the name the setup installs. Elsewhere
/// UseWindowsService does nothing and the host runs as a console program, for example
/// `dotnet run --project Torvero.Service`.
/// </summary>
internal static class Program
{
    public const string ServiceName = "TorveroAnyTLS";

    public static Task Main(string[] args) => CreateHost(args).RunAsync();

    /// <summary>
    /// The service listens on PipeProtocol.Name and keeps its record in TunnelSessionStore's default
    /// directory; tests pass their own pipe name and directory, for example a GUID-named pipe and a
    /// temporary folder.
    /// </summary>
    internal static IHost CreateHost(string[] args, string pipeName = PipeProtocol.Name, string? dataDirectory = null) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = ServiceName)
            .ConfigureServices(services => services
                .AddSingleton<PrivilegedTunnelRuntime>()
                .AddSingleton<WfpFilterManager>()
                .AddSingleton(new TunnelSessionStore(dataDirectory ?? TunnelSessionStore.DefaultDirectory))
                .AddHostedService(provider => new TunnelPipeServer(
                    pipeName,
                    provider.GetRequiredService<PrivilegedTunnelRuntime>(),
                    provider.GetRequiredService<WfpFilterManager>(),
                    provider.GetRequiredService<TunnelSessionStore>(),
                    provider.GetRequiredService<ILogger<TunnelPipeServer>>())))
            .Build();
}
