/*
 * Exercises the service's live routing-mode switch and its node delay measurement against
 * FakeController. The fake is an HttpListener on a free loopback port that answers the
 * controller's REST paths from in-memory state. Tests seed its groups, connections, refusals and
 * delay status, run the call through the fake's HttpClient, then inspect the state the fake
 * changed. Each test gets its own fake, disposed afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// The live routing-mode switch and the active latency against a fake mihomo controller on loopback.
/// </summary>
public sealed class ServiceControllerTests : IDisposable
{
    private readonly FakeController controller = new();

    public void Dispose() => controller.Dispose();

    [Fact]
    public async Task SwitchSelectsTheNewModeAndClosesConnectionsOfTheOld()
    {
        // The first connection runs through anytls-routing on its exclude setting; the second uses
        // only GLOBAL.
        controller.Connections.Add(("9b2e4c8a-0f4e-4d59-9d1c-3f1f8b7a6c01", ["DIRECT", "domestic-direct", "anytls-routing"]));
        controller.Connections.Add(("9b2e4c8a-0f4e-4d59-9d1c-3f1f8b7a6c02", ["node 1", "GLOBAL"]));

        await PrivilegedTunnelRuntime.UpdateRoutingModeAsync(controller.Client, "exclude", "global", CancellationToken.None);

        // Both selectors move to GLOBAL, and only the connection chained through anytls-routing is
        // closed.
        Assert.Equal("GLOBAL", controller.Groups["anytls-routing"]);
        Assert.Equal("GLOBAL", controller.Groups["anytls-exclusions"]);
        Assert.Equal("9b2e4c8a-0f4e-4d59-9d1c-3f1f8b7a6c02", Assert.Single(controller.Connections).Id);
    }

    [Fact]
    public async Task DriftedControllerIsRefusedUntouched()
    {
        // anytls-exclusions no longer holds DIRECT, the exclude-mode value, so the switch is
        // refused before any PUT is sent.
        controller.Groups["anytls-exclusions"] = "GLOBAL";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PrivilegedTunnelRuntime.UpdateRoutingModeAsync(controller.Client, "exclude", "global", CancellationToken.None));

        Assert.Equal("RoutingModeUnavailable", error.Message);
        Assert.Equal(0, controller.Selections);
    }

    /// <summary>
    /// anytls-exclusions refuses GLOBAL after anytls-routing took it, so both are put back; when
    /// anytls-routing also refuses its old value, the rollback itself fails.
    /// </summary>
    [Theory]
    [InlineData(false, "RoutingModeUnavailable", "domestic-direct")]
    [InlineData(true, "RoutingRollbackFailed", "GLOBAL")]
    public async Task FailedSwitchIsRolledBack(bool rollbackRefused, string code, string routing)
    {
        // anytls-routing has already moved when anytls-exclusions refuses, so rollback must
        // restore domestic-direct; when that is refused too, anytls-routing stays on GLOBAL.
        controller.Refused.Add(("anytls-exclusions", "GLOBAL"));
        if (rollbackRefused)
        {
            controller.Refused.Add(("anytls-routing", "domestic-direct"));
        }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PrivilegedTunnelRuntime.UpdateRoutingModeAsync(controller.Client, "exclude", "global", CancellationToken.None));

        Assert.Equal(code, error.Message);
        Assert.Equal(routing, controller.Groups["anytls-routing"]);
        Assert.Equal("DIRECT", controller.Groups["anytls-exclusions"]);
    }

    /// <summary>
    /// The node is the proxy that is neither a group nor built in, and its name is escaped in the
    /// path; a timed-out test gives null.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, 42L)]
    [InlineData(HttpStatusCode.GatewayTimeout, null)]
    public async Task MeasureAsyncReadsTheNodeDelay(HttpStatusCode status, long? expected)
    {
        // On OK the fake answers a delay of 42 and on 504 a Timeout message, so the call returns
        // 42 or null.
        controller.DelayStatus = status;

        var delay = await MihomoDelay.MeasureAsync(controller.Client, CancellationToken.None);

        Assert.Equal(expected, delay);
        Assert.StartsWith("/proxies/node%201/delay?timeout=", controller.DelayRequest);
    }

    /// <summary>
    /// Plays the parts of mihomo's controller that the mode switch and MihomoDelay call: groups read
    /// and selected, connections listed and closed, proxies listed and a node's delay.
    /// </summary>
    private sealed class FakeController : IDisposable
    {
        private readonly HttpListener listener = new();

        public FakeController()
        {
            // Borrows a free port from a TcpListener and releases it so the HttpListener can bind
            // to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The fake never checks the Authorization header set below.
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            Client.DefaultRequestHeaders.Authorization = new("Bearer", new string('s', 44));
            // Requests are served on a background task for the fake's lifetime; Dispose closes the
            // listener, which ends the loop.
            _ = Task.Run(ServeAsync);
        }

        public HttpClient Client { get; }
        /// <summary>
        /// Starts in exclude mode: routing on domestic-direct, exclusions on DIRECT.
        /// </summary>
        public Dictionary<string, string> Groups { get; } = new() { ["anytls-routing"] = "domestic-direct", ["anytls-exclusions"] = "DIRECT" };
        public List<(string Id, string[] Chains)> Connections { get; } = [];
        /// <summary>
        /// Group and value pairs a PUT refuses with 500, leaving the group unchanged.
        /// </summary>
        public HashSet<(string Group, string Value)> Refused { get; } = [];
        /// <summary>
        /// Counts every PUT, refused or not.
        /// </summary>
        public int Selections { get; private set; }
        public HttpStatusCode DelayStatus { get; set; } = HttpStatusCode.OK;
        public string? DelayRequest { get; private set; }

        public void Dispose()
        {
            Client.Dispose();
            listener.Close();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }
                var (status, body) = Answer(context.Request);
                context.Response.StatusCode = (int)status;
                // A null body writes nothing, so 204 and error answers are empty.
                if (body is not null)
                {
                    await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body.ToJsonString()));
                }
                context.Response.Close();
            }
        }

        private (HttpStatusCode, JsonNode?) Answer(HttpListenerRequest request)
        {
            // Splits the path into unescaped segments, so "node%201" matches as "node 1".
            var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            lock (this)
            {
                // Order matters: the three-segment delay path is matched before the two-segment
                // group path, and the bare list before either.
                switch (request.HttpMethod, path)
                {
                    // GLOBAL and anytls-routing are selectors, DIRECT is built in, and node 1 is
                    // the only other proxy; anytls-exclusions is absent from the list but can
                    // still be read and set by name.
                    case ("GET", ["proxies"]):
                        return (HttpStatusCode.OK, new JsonObject
                        {
                            ["proxies"] = new JsonObject
                            {
                                ["DIRECT"] = new JsonObject { ["type"] = "Direct" },
                                ["GLOBAL"] = new JsonObject { ["type"] = "Selector", ["now"] = "node 1", ["all"] = new JsonArray("DIRECT", "node 1") },
                                ["anytls-routing"] = new JsonObject { ["type"] = "Selector", ["now"] = Groups["anytls-routing"], ["all"] = new JsonArray("domestic-direct", "GLOBAL") },
                                ["node 1"] = new JsonObject { ["type"] = "AnyTLS" }
                            }
                        });
                    case ("GET", ["proxies", _, "delay"]):
                        // Records path and query so the test can check the escaped name and the
                        // timeout parameter.
                        DelayRequest = request.Url.PathAndQuery;
                        return (DelayStatus, DelayStatus == HttpStatusCode.OK ? new JsonObject { ["delay"] = 42 } : new JsonObject { ["message"] = "Timeout" });
                    case ("GET", ["proxies", var group]):
                        return (HttpStatusCode.OK, new JsonObject { ["name"] = group, ["now"] = Groups[group] });
                    case ("PUT", ["proxies", var group]):
                        Selections++;
                        // Reads the selected name from the {"name": ...} request body.
                        var value = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())!["name"]!.GetValue<string>();
                        if (Refused.Contains((group, value)))
                        {
                            return (HttpStatusCode.InternalServerError, null);
                        }
                        Groups[group] = value;
                        return (HttpStatusCode.NoContent, null);
                    case ("GET", ["connections"]):
                        // Each connection lists its id and chains, which the switch needs in order
                        // to pick the connections to close.
                        return (HttpStatusCode.OK, new JsonObject
                        {
                            ["uploadTotal"] = 0, ["downloadTotal"] = 0,
                            ["connections"] = new JsonArray(Connections.Select(item => (JsonNode)new JsonObject
                            {
                                ["id"] = item.Id, ["chains"] = new JsonArray(item.Chains.Select(chain => (JsonNode)chain).ToArray())
                            }).ToArray())
                        });
                    case ("DELETE", ["connections", var id]):
                        // Removes by id; an unknown id removes nothing and still answers 204.
                        Connections.RemoveAll(item => item.Id == id);
                        return (HttpStatusCode.NoContent, null);
                    default:
                        return (HttpStatusCode.NotFound, null);
                }
            }
        }
    }
}
