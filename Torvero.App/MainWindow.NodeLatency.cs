/*
 * Measures node latencies for the node list and for the selected node's quality readout.
 * RefreshLatestNodeLatenciesAsync walks candidate nodes two at a time and hands each to
 * MeasureNodeLatencyAsync, whose probe is MeasureRuntimeNodeLatencyAsync. A probe holds
 * latencyProbeGate. It then either asks the running tunnel for its latency, or fetches a bootstrap
 * profile, builds a temporary tunnel profile and has the renderer time a route to the node's
 * address. The account, the intent generation and connectionRequestRunning are rechecked after the
 * awaits, so stale results are dropped as null.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private async Task RefreshLatestNodeLatenciesAsync()
    {
        try
        {
            // Captures the batch generation; later results and further pairs are dropped once
            // latencyBatchGeneration moves on.
            var batch = latencyBatchGeneration;
            async Task RefreshNodeLatencyAsync(NodeView node)
            {
                var latency = await MeasureNodeLatencyAsync(node);
                // A null latency leaves the node's previous value in place.
                if (batch != latencyBatchGeneration || latency is null) return;
                var currentNode = CurrentLatencyNode(node);
                if (currentNode is null) return;
                currentNode.LatencyMs = latency;
                // Only the selected profile's node feeds the quality readout; the queue keeps the
                // last ten samples.
                if (node.Id == profile?.NodeId)
                {
                    latencySamples.Enqueue(latency.Value);
                    while (latencySamples.Count > 10) latencySamples.Dequeue();
                    var average = latencySamples.Average();
                    // Jitter is the mean absolute deviation from the average. For example, samples
                    // 20, 30 and 40 average 30 and give (10+0+10)/3 ≈ 7, shown as "40 ms / 7 ms"
                    // when 40 is newest.
                    var jitter = latencySamples.Count < 2 ? 0 : latencySamples.Average(value => Math.Abs(value - average));
                    viewModel.Home.Quality = $"{latency} ms / {jitter:F0} ms";
                }
                RenderSelectedNode();
            }
            // Available nodes come first, since OrderByDescending puts true before false.
            var candidates = nodes.Where(IsLatencyCandidate)
                .OrderByDescending(node => node.Available).ToArray();
            foreach (var pair in candidates.Chunk(2))
            {
                // Checked before each pair, so a new batch, a running connection request or a
                // transitional connection state stops the remaining pairs; five candidates, for
                // example, run as pairs of 2, 2 and 1.
                if (batch != latencyBatchGeneration || connectionRequestRunning
                    || state.Current is not (ConnectionState.Disconnected or ConnectionState.Connected))
                    break;
                await Task.WhenAll(pair.Select(RefreshNodeLatencyAsync));
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("nodes.latency-refresh", ex);
        }
    }

    /// <summary>
    /// A batch probes the nodes automatic selection ranks by latency: copies ('~' in the id) and
    /// node-CA hosts are left to their own refresh button, e.g. "hk-1~2" is skipped.
    /// </summary>
    private static bool IsLatencyCandidate(NodeView node)
        => !node.Id.Contains('~') && !MihomoDelay.IsNodeCAHost(node.Probe.ServerName);

    /// <summary>
    /// The probe behind MeasureNodeLatencyAsync: key is the node's LatencyKey, and intent the
    /// connection intent generation captured there, so a new connect or select discards the result.
    /// </summary>
    private async Task<long?> MeasureRuntimeNodeLatencyAsync(NodeView node, string key, AuthSession session, long intent, CancellationToken token)
    {
        try
        {
            // The context still holds when the same account owns the session, no newer connection
            // intent exists, no connection request runs and the node is still current.
            bool OwnsCurrentContext()
                => OwnsAccount(session) && intent == Volatile.Read(ref connectionIntentGeneration)
                    && !connectionRequestRunning && CurrentLatencyNode(node) is not null;

            async Task<long?> MeasureOnceAsync()
            {
                var entered = false;
                try
                {
                    // entered is set only after the wait succeeds, so a cancellation while queued
                    // never releases a slot it never took.
                    await latencyProbeGate.WaitAsync(token);
                    entered = true;
                    // Rechecked after the wait, since the context may have changed while queued.
                    if (!OwnsCurrentContext()) return null;

                    // Uses the running tunnel's own measurement when connected to this exact
                    // latency key with this device's credential and an access token valid for more
                    // than five seconds; a null answer falls through to a standalone probe.
                    if (state.Current == ConnectionState.Connected && key == activeLatencyKey
                        && (!BuildConfiguration.Current.DevelopmentFeatures || profile?.ShadowTLS is not null)
                        && profile?.CredentialRef == "device:" + session.DeviceId
                        && authSession.AccessExpiresAt > DateTimeOffset.UtcNow.AddSeconds(5))
                    {
                        var activeLatency = await tunnelService.MeasureActiveLatencyAsync(token);
                        if (!OwnsCurrentContext()) return null;
                        if (activeLatency is not null)
                        {
                            DiagnosticLog.Write("nodes.unified-delay.active-core");
                            return activeLatency;
                        }
                    }

                    string? bootstrapAccessToken = null;
                    BootstrapProfile bootstrap;
                    // A cached bootstrap is reused only for the same key and access token, with
                    // that token valid for more than five seconds and the entry under five minutes
                    // old.
                    if (preparedLatencyBootstraps.TryGetValue(node.Id, out var prepared)
                        && prepared.Key == key && authSession is { } currentSession
                        && prepared.Token == currentSession.AccessToken
                        && currentSession.AccessExpiresAt > DateTimeOffset.UtcNow.AddSeconds(5)
                        && Stopwatch.GetElapsedTime(prepared.PreparedAt) < TimeSpan.FromMinutes(5))
                    {
                        bootstrap = prepared.Bootstrap;
                    }
                    else
                    {
                        bootstrap = await WithAuthenticatedAsync(current =>
                        {
                            // Recorded only on a fresh fetch, so only freshly fetched bootstraps
                            // are cached below.
                            bootstrapAccessToken = current.AccessToken;
                            return controlPlane.BootstrapAsync(current, node.Id);
                        });
                    }
                    // Cancellation here is caught by the filtered handler and yields null.
                    token.ThrowIfCancellationRequested();
                    if (!OwnsCurrentContext()) return null;

                    var candidate = new TunnelProfile(
                        4,
                        node.Id,
                        node.DisplayName,
                        new ServerProfile(bootstrap.Address, bootstrap.Port, bootstrap.ServerName),
                        new TlsProfile(bootstrap.CertificatePin, bootstrap.TlsPins ?? Array.Empty<string>(), bootstrap.TrustCertificate),
                        new DnsProfile(["1.1.1.1"]),
                        new RoutingProfile("global"),
                        new TunProfile(1400, true))
                    {
                        ShadowTLS = bootstrap.ShadowTLS,
                        TransportProtocol = bootstrap.Protocol,
                        NodeId = node.Id,
                        CredentialRef = "device:" + session.DeviceId,
                        ControlPlane = new ControlPlaneProfile(controlPlane.BaseUri.ToString(), controlPlane.CertificatePin)
                    };
                    // A bootstrap that disagrees with the listed node's protocol, id or endpoint,
                    // or with its nonzero catalog revision, is rejected; the handler below logs it
                    // and returns null.
                    if (bootstrap.Protocol != node.RecommendedProtocol || bootstrap.NodeId != node.Id
                        || !MatchesLatencyEndpoint(node, candidate.Server, candidate.Tls)
                        || (node.CatalogRevision > 0 && bootstrap.CatalogRevision != node.CatalogRevision))
                        throw new InvalidDataException("NodeUnavailable");
                    if (!string.IsNullOrEmpty(bootstrapAccessToken) && bootstrapAccessToken == authSession?.AccessToken)
                    {
                        // At 32 entries, a new node clears the whole cache; an existing node's
                        // entry is simply overwritten.
                        if (preparedLatencyBootstraps.Count >= 32 && !preparedLatencyBootstraps.ContainsKey(node.Id))
                            preparedLatencyBootstraps.Clear();
                        preparedLatencyBootstraps[node.Id] = (key, bootstrapAccessToken!, Stopwatch.GetTimestamp(), bootstrap);
                    }

                    var activeEndpoint = state.Current == ConnectionState.Connected
                        ? activeNodeEndpoint
                        : null;
                    var activeTun = state.Current == ConnectionState.Connected
                        && activeConnectionMode == "tun";

                    IPAddress[] candidates;
                    // The connected tunnel's endpoint is used when this is the active node on the
                    // same server, and a literal IP from the bootstrap is used as is. Otherwise
                    // the address is looked up through TunnelEndpointAddresses while TUN mode is
                    // active, or through the control plane's resolver.
                    if (activeEndpoint is not null
                        && profile is { } activeProfile
                        && node.Id == activeProfile.NodeId
                        && candidate.Server == activeProfile.Server)
                    {
                        candidates = [activeEndpoint];
                    }
                    else if (IPAddress.TryParse(bootstrap.Address, out var lockedIp))
                    {
                        candidates = [lockedIp];
                    }
                    else
                    {
                        candidates = activeTun
                            ? await TunnelEndpointAddresses.ResolveEncryptedAsync(bootstrap.Address, token)
                            : await controlPlane.ResolveHostAsync(bootstrap.Address, token);
                    }

                    // No usable route throws, which the handler below turns into null.
                    var route = NetworkIdentity.FindLatencyRoute(candidates, activeEndpoint, activeTun)
                        ?? throw new InvalidOperationException("LatencyUnavailable");
                    var latency = await renderer.MeasureLatencyAsync(candidate, bootstrap.Credential, route.Address, route.Interface, token);
                    if (!OwnsCurrentContext()) return null;
                    DiagnosticLog.Write("nodes.unified-delay.measured");
                    return latency;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return null; }
                catch (Exception ex) { DiagnosticLog.Write("nodes.unified-delay", ex); return null; }
                finally { if (entered) latencyProbeGate.Release(); }
            }

            return await MeasureOnceAsync();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("nodes.latency-refresh", ex);
            return null;
        }
    }
}
