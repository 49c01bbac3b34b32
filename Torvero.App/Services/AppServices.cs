/*
 * Groups the app's services into one record so they travel together; Create builds each with its
 * parameterless constructor, except the credential store, which gets a fixed key string.
 */
using Torvero.App.Models;

namespace Torvero.App.Services;

public sealed record AppServices(CredentialStore Credentials, SessionStore Sessions, ControlPlaneClient ControlPlane, ConfigRenderer ConfigRenderer, XrayStatsReader Stats, TunnelServiceClient TunnelService, RoutingSettingsStore RoutingSettings, ConnectionStateMachine ConnectionState)
{
    public static AppServices Create()
        => new(new CredentialStore("SellanexAnyTLS/v2/Credential"), new SessionStore(), new ControlPlaneClient(), new ConfigRenderer(), new XrayStatsReader(), new TunnelServiceClient(), new RoutingSettingsStore(), new ConnectionStateMachine());
}
