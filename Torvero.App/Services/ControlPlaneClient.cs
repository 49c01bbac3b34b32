/*
 * Talks to the service's HTTP control plane through two HttpClient instances, one for the main
 * origin (BaseUri) and one for the separate AnyTLS origin, and turns JSON replies into the app's
 * model records. Each call goes through SendAsync or SendAnyTLSAsync, which serialize the body,
 * attach the bearer token and per-request response-encryption headers, decrypt and parse the
 * reply, and raise InvalidOperationException carrying the server's error code on a non-success
 * status. PrepareTransportAsync resolves control-plane, node and probe addresses and stores the
 * control ones; only clients built afterwards by ResetConnections receive them. The node catalog
 * is cached in fields and on disk together with its ETag, and probe addresses are cached in a
 * static map shared with MeasureLatencyAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Torvero.App.Models;

namespace Torvero.App.Services;

public sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Client for the main control-plane origin, used by SendAsync. ResetConnections swaps in a new
    /// instance, which is why the field is not readonly.
    /// </summary>
    private HttpClient http;
    /// <summary>
    /// Client for the AnyTLS control-plane origin, used only by SendAnyTLSAsync; replaced together
    /// with http by ResetConnections.
    /// </summary>
    private HttpClient anyTLSHttp;
    private readonly BuildConfiguration configuration;
    /// <summary>
    /// In-memory copies of the node catalog's ETag and raw JSON body. AnyTLSNodesAsync loads them
    /// from disk on first use, rewrites them after a fresh catalog arrives, and clears them when
    /// handling of a not-modified reply fails.
    /// </summary>
    private string? nodeCatalogETag;
    private string? nodeCatalogBody;
    /// <summary>
    /// Static, so it is shared by every instance and by the static MeasureLatencyAsync. Keys are
    /// probe host names compared case-insensitively; values are IPv4-only address lists. While
    /// Recovering, PrepareTransportAsync reads this map instead of resolving.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IPAddress[]> probeAddresses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazy runs the version check at most once per instance; later awaits share the same task. An
    /// InvalidOperationException maps to 0, which callers treat as no inner-trust version: the
    /// header is omitted and the bootstrap check cannot pass. Any other exception leaves the task
    /// faulted, and every later await rethrows it.
    /// </summary>
    private readonly Lazy<Task<int>> nodeCAVersion = new(async () => {
        try { return await MihomoDelay.RequireShadowTlsCoreAsync(AppPaths.MihomoPath, CancellationToken.None); }
        catch (InvalidOperationException) { return 0; }
    });

    /// <summary>
    /// Origin for all SendAsync calls; taken from configuration.ControlPlane and fixed for the
    /// instance's lifetime.
    /// </summary>
    public Uri BaseUri { get; }
    public string CertificatePin { get; }
    /// <summary>
    /// Switches ResolveHostAsync between system DNS and the encrypted resolver, and makes
    /// PrepareTransportAsync use cached probe addresses instead of new lookups.
    /// </summary>
    public bool Recovering { get; set; }
    /// <summary>
    /// Handed as a method group to every handler built by CreateDirectClient, so the Recovering
    /// check runs on each lookup; changing Recovering affects clients that already exist, not just
    /// new ones.
    /// </summary>
    public Task<IPAddress[]> ResolveHostAsync(string host, CancellationToken cancellationToken)
        => Recovering ? TunnelEndpointAddresses.ResolveEncryptedAsync(host, cancellationToken)
        : Dns.GetHostAddressesAsync(host, cancellationToken);
    /// <summary>
    /// Host-to-address map handed to each handler when it is created. It is replaced as a whole
    /// rather than edited, so existing clients keep the arrays they were given. Empty until
    /// PrepareTransportAsync succeeds, and emptied again by ResetConnections(true).
    /// </summary>
    private IReadOnlyDictionary<string, IPAddress[]> controlAddresses = new Dictionary<string, IPAddress[]>();
    /// <summary>
    /// Uses the process-wide BuildConfiguration.Current.
    /// </summary>
    public ControlPlaneClient() : this(BuildConfiguration.Current) { }
    /// <summary>
    /// Both HTTP clients are created here, before any address preparation, so they start with no
    /// pre-resolved control addresses.
    /// </summary>
    public ControlPlaneClient(BuildConfiguration configuration)
    {
        this.configuration = configuration;
        BaseUri = configuration.ControlPlane;
        // Takes the first configured pin, removes colons and lowercases it, so "AB:CD:EF" becomes
        // "abcdef".
        CertificatePin = (configuration.CertificatePins.FirstOrDefault() ?? new string('0', 64)).Replace(":", "").ToLowerInvariant();
        // Construction fails unless the build is AnyTLS-only and has an AnyTLS origin. This check
        // runs before any client is created.
        if (!configuration.AnyTLSOnly || configuration.AnyTLSControlPlane is null) throw new InvalidOperationException("UnsupportedProtocol");
        http = CreateDirectClient(BaseUri, anyTLS: false);
        anyTLSHttp = CreateDirectClient(configuration.AnyTLSControlPlane, anyTLS: true);
    }
    /// <summary>
    /// Builds one HttpClient around a control handler that gets the origin, any pre-resolved
    /// addresses for its host (empty when none), a certificate callback and the resolver. Timeout
    /// is 10 seconds, and response bodies are capped at 24 MiB (25,165,824 bytes).
    /// </summary>
    private HttpClient CreateDirectClient(Uri origin, bool anyTLS) =>
        new(TunnelEndpointAddresses.CreateControlHandler(
            origin,
            controlAddresses.GetValueOrDefault(origin.Host) ?? [],
            (_, certificate, chain, errors) =>
            {
                // The prefix tells the two clients apart in the diagnostic log, for example
                // "api.anytls.tls.accepted" versus "api.business.tls.accepted".
                var purpose = anyTLS ? "api.anytls.tls." : "api.business.tls.";
                if (certificate is null) { DiagnosticLog.Write(purpose + "certificate-missing"); return false; }
                // Wraps the callback's certificate in an X509Certificate2 that is disposed as soon
                // as validation ends.
                using var anchored = new X509Certificate2(certificate);
                // ValidateCertificate accepts only a present certificate with no platform policy
                // errors at all, so any chain or name problem rejects the connection.
                var accepted = ValidateCertificate(null, anchored, chain, errors);
                // A name mismatch is logged as name-rejected even when chain errors are also
                // present; every other failure is logged as chain-rejected.
                DiagnosticLog.Write(purpose + (accepted ? "accepted" : (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 ? "name-rejected" : "chain-rejected"));
                return accepted;
            },
            resolve: ResolveHostAsync))
        { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 24 * 1024 * 1024 };
    /// <summary>
    /// Resolves, concurrently and under one shared 5-second budget, both control-plane hosts, the
    /// selected node host and the probe hosts of other available nodes. Control and node failures
    /// throw with distinct codes, while probe failures only drop that host. The result is the node
    /// and control addresses combined and then combined again with the probe addresses.
    /// </summary>
    public async Task<string[]> PrepareTransportAsync(string nodeHost, IEnumerable<NodeView> nodes)
    {
        // Builds that are not AnyTLS-only skip preparation and get no preferred addresses.
        if (!configuration.AnyTLSOnly) return [];
        // A single token shared by every lookup below, so the whole preparation waits at most
        // about 5 seconds no matter how many hosts there are.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Lenient resolver for probe hosts: any failure yields an empty list instead of an
        // exception.
        async Task<IPAddress[]> ResolveAsync(string host)
        {
            try
            {
                // IP literals skip DNS. Only IPv4 is kept, so an IPv6 literal yields an empty
                // list.
                if (IPAddress.TryParse(host, out var parsed)) return parsed.AddressFamily == AddressFamily.InterNetwork ? [parsed] : [];
                // While Recovering, no lookup is made; the host gets the addresses cached earlier,
                // or nothing if it was never resolved.
                if (Recovering) return probeAddresses.GetValueOrDefault(host) ?? [];
                var addresses = (await ResolveHostAsync(host, timeout.Token)).Where(address => address.AddressFamily == AddressFamily.InterNetwork).Distinct().ToArray();
                // Caches the IPv4 set, even an empty one, for later Recovering runs and for
                // MeasureLatencyAsync.
                probeAddresses[host] = addresses;
                return addresses;
            }
            catch (SocketException exception) { DiagnosticLog.Write("nodes.resolve", exception); return []; }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested) { return []; }
        }
        // Strict resolver: an empty IPv4 result, including an IPv6-only host or literal, throws
        // with the given failure code.
        async Task<IPAddress[]> ResolveFatalAsync(string host, string failureCode)
        {
            try
            {
                var addresses = IPAddress.TryParse(host, out var parsed)
                    ? [parsed]
                    : await ResolveHostAsync(host, timeout.Token);
                var filtered = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork).Distinct().ToArray();
                if (filtered.Length == 0) throw new InvalidOperationException(failureCode);
                return filtered;
            }
            catch (Exception exception) when (exception is SocketException or HttpRequestException or OperationCanceledException)
            {
                throw new InvalidOperationException(failureCode, exception);
            }
        }
        Task<IPAddress[]> ResolveControlAsync(string host) => ResolveFatalAsync(host, "ControlPlaneUnavailable");
        // When both origins share a host name (ignoring case), Distinct leaves one entry, so that
        // host is resolved only once.
        var hosts = new[] { BaseUri.Host, configuration.AnyTLSControlPlane!.Host }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Started before the control lookups; all tasks run concurrently from here on.
        var node = ResolveFatalAsync(nodeHost, "NodeUnavailable");
        var controlTasks = hosts.Select(ResolveControlAsync).ToArray();
        // Probe hosts of available nodes only, deduplicated case-insensitively. The selected node
        // host is excluded because it is already resolved strictly above.
        var probeTasks = nodes.Where(candidate => candidate.Available).Select(candidate => candidate.Probe.Address)
            .Distinct(StringComparer.OrdinalIgnoreCase).Where(host => !host.Equals(nodeHost, StringComparison.OrdinalIgnoreCase))
            .Select(ResolveAsync).ToArray();
        // If any control or node lookup fails, this await throws, and controlAddresses and the
        // return value are left untouched.
        await Task.WhenAll(controlTasks.Append(node).Concat(probeTasks));
        var controls = new Dictionary<string, IPAddress[]>(StringComparer.OrdinalIgnoreCase);
        // The tasks have already finished, so these awaits only unwrap results; hosts[i] pairs
        // with controlTasks[i] because both arrays come from the same hosts array in the same
        // order.
        for (var i = 0; i < hosts.Length; i++) controls.Add(hosts[i], await controlTasks[i]);
        var probes = (await Task.WhenAll(probeTasks)).SelectMany(addresses => addresses);
        // Combine returns strings; they are parsed back into IPAddress values so they can be
        // combined again with the probe addresses.
        var nodePreferStrings = TunnelEndpointAddresses.Combine(await node, controls.Values.SelectMany(value => value));
        var nodePrefer = nodePreferStrings.Select(IPAddress.Parse);
        var preferred = TunnelEndpointAddresses.Combine(nodePrefer, probes);
        // Stored only after every strict lookup succeeded. Existing clients keep their old
        // addresses until ResetConnections builds new ones.
        controlAddresses = controls;
        return preferred;
    }
    /// <summary>
    /// Replaces both HTTP clients with fresh ones. When refreshAddresses is true, the pre-resolved
    /// map is emptied first, so the new clients get no pre-resolved addresses.
    /// </summary>
    public void ResetConnections(bool refreshAddresses = false)
    {
        if (!configuration.AnyTLSOnly) return;
        if (refreshAddresses) controlAddresses = new Dictionary<string, IPAddress[]>();
        var previous = http;
        var previousAnyTLS = anyTLSHttp;
        http = CreateDirectClient(BaseUri, anyTLS: false);
        anyTLSHttp = CreateDirectClient(configuration.AnyTLSControlPlane!, anyTLS: true);
        // The old clients are disposed after 15 seconds rather than at once. Requests still
        // running on them, which time out after 10 seconds, can finish first. The delay task is
        // not awaited.
        _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ =>
        { previous.Dispose(); previousAnyTLS?.Dispose(); }, TaskScheduler.Default);
    }

    /// <summary>
    /// Starts email registration; developmentCode is returned only when the server includes it.
    /// </summary>
    public async Task<(string Challenge, string? DevelopmentCode)> RequestRegistrationChallengeAsync(string email)
    {
        using var payload = await SendAsync(HttpMethod.Post, "/v1/auth/register/challenges", new { email });
        var root = payload.RootElement;
        return (root.GetProperty("challengeId").GetString()!,
            root.TryGetProperty("developmentCode", out var code) ? code.GetString() : null);
    }

    /// <summary>
    /// Registers an account and device in one call. acceptedTerms is always sent as true, protocol
    /// is added only for AnyTLS builds, and the promotion fields are added only when given.
    /// </summary>
    public async Task<AuthSession> RegisterAsync(string challengeId, string code, string password, string email, string publicKey, string referralCode, string promotionSource = "", JsonElement? promotionSignal = null)
    {
        var payload = new Dictionary<string, object?> { ["challengeId"] = challengeId, ["code"] = code, ["password"] = password, ["deviceName"] = Environment.MachineName, ["platform"] = "windows", ["devicePublicKey"] = publicKey, ["referralCode"] = referralCode, ["acceptedTerms"] = true };
        if (configuration.AnyTLSOnly) payload["protocol"] = "anytls";
        if (promotionSource.Length != 0) payload["promotionSource"] = promotionSource;
        if (promotionSignal is { } promotion) payload["promotionSignal"] = promotion;
        JsonDocument root;
        // A risk challenge surfaces here as RiskChallengeRequiredException, which SendAsync raises
        // on a 428 reply carrying that code.
        try { root = await SendAsync(HttpMethod.Post, "/v1/auth/register/verify", payload); }
        catch (RiskChallengeRequiredException required)
        {
            // Opens the challenge page through the shell, which uses the default browser. The
            // server URL must pass TrustedWebUrl.Resolve against BaseUri; if it does not, nothing
            // is opened and RiskChallengeUnavailable is thrown.
            Process.Start(new ProcessStartInfo((TrustedWebUrl.Resolve(required.Url, BaseUri, configuration.DevelopmentFeatures) ?? throw new InvalidOperationException("RiskChallengeUnavailable")).AbsoluteUri) { UseShellExecute = true });
            // Waits until the challenge is verified or gives up; see WaitForRiskChallengeAsync.
            await WaitForRiskChallengeAsync(required.ChallengeId);
            // The retry sends the same payload plus riskProof naming the challenge. A second risk
            // challenge is not caught and propagates to the caller.
            payload["riskProof"] = new { challengeId = required.ChallengeId };
            root = await SendAsync(HttpMethod.Post, "/v1/auth/register/verify", payload);
        }
        // The document from whichever attempt succeeded is disposed once the session fields are
        // read.
        using (root)
        {
            var value = root.RootElement;
            // The email comes from the argument rather than the reply, and a null referralCode
            // becomes an empty string.
            return new(
                value.GetProperty("accessToken").GetString()!,
                value.GetProperty("accessExpiresAt").GetDateTimeOffset(),
                value.GetProperty("refreshToken").GetString()!,
                value.GetProperty("refreshExpiresAt").GetDateTimeOffset(),
                value.GetProperty("userId").GetString()!,
                value.GetProperty("deviceId").GetString()!,
                email,
                value.GetProperty("referralCode").GetString() ?? "");
        }
    }

    /// <summary>
    /// Polls the challenge status up to 150 times with a 2-second pause between polls, so it gives
    /// up after about 5 minutes plus request time. verified or provider_unavailable returns
    /// normally, expired or consumed stops early, and every other outcome throws
    /// RiskChallengeExpired.
    /// </summary>
    private async Task WaitForRiskChallengeAsync(string id)
    {
        for (var attempt = 0; attempt < 150; attempt++)
        {
            using var response = await SendAsync(HttpMethod.Get, "/v1/risk/challenges/" + Uri.EscapeDataString(id));
            var status = response.RootElement.GetProperty("status").GetString();
            if (status is "verified" or "provider_unavailable") return;
            if (status is "expired" or "consumed") break;
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        throw new InvalidOperationException("RiskChallengeExpired");
    }

    /// <summary>
    /// Password sign-in that also registers this device's public key; the session is parsed by
    /// ParseAuth with the typed email as fallback.
    /// </summary>
    public async Task<AuthSession> PasswordLoginAsync(string email, string password, string publicKey)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/auth/password/login", new { email, password, deviceName = Environment.MachineName, platform = "windows", devicePublicKey = publicKey });
        return ParseAuth(response.RootElement, email);
    }

    /// <summary>
    /// Runs in two modes. Without enrollment it signs a server challenge with the stored device key
    /// and returns a new session. With enrollment it attaches this key to the enrolled account
    /// using that session's access token plus a password or QR code, and returns null.
    /// </summary>
    internal async Task<AuthSession?> DeviceLoginAsync(SessionStore store, string deviceId, AuthSession? enrollment = null, string? password = null, string? qrCode = null)
    {
        // (password is null) == (qrCode is null) is true when both or neither are given, so
        // enrollment needs exactly one of them and a matching device id.
        if (enrollment is not null && ((password is null) == (qrCode is null) || enrollment.DeviceId != deviceId)) throw new InvalidOperationException("DeviceLoginUnavailable");
        // The second argument tells the store whether the key is requested for enrollment.
        using var key = store.DeviceLoginKey(deviceId, enrollment is not null);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        using var challenge = await SendAsync(HttpMethod.Post, "/v1/auth/anytls-device/login/challenges", new { platform = "windows", devicePublicKey = publicKey });
        var challengeId = challenge.RootElement.GetProperty("challengeId").GetString() ?? throw new InvalidDataException();
        var purpose = enrollment is null ? "SellaNex AnyTLS device login" : "SellaNex AnyTLS device login enrollment";
        // The signed text joins purpose, challenge id, platform, public key and device id with
        // newlines. Login and enrollment use different purpose lines, so the same challenge
        // produces different signed bytes in each mode.
        var message = $"{purpose}\n{challengeId}\nwindows\n{publicKey}\n{deviceId}";
        // Signs the UTF-8 bytes with SHA-256 and DER-sequence signature encoding.
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var payload = new Dictionary<string, string> { ["platform"] = "windows", ["devicePublicKey"] = publicKey, ["deviceId"] = deviceId, ["challengeId"] = challengeId, ["signature"] = signature, ["deviceName"] = Environment.MachineName };
        if (enrollment is not null)
        {
            if (password is not null) payload["password"] = password; else payload["qrCode"] = qrCode!;
            // Enrollment posts to the account route with the enrollment token; the reply is
            // disposed unread and null is returned.
            using (await SendAsync(HttpMethod.Post, "/v1/me/device-login", payload, accessToken: enrollment.AccessToken)) return null;
        }
        using var response = await SendAsync(HttpMethod.Post, "/v1/auth/anytls-device/login/verify", payload);
        // Email is passed as empty, so the session's email comes only from the reply, if it has
        // one.
        return ParseAuth(response.RootElement, "");
    }

    /// <summary>
    /// Signs in with a scanned account code and number, registering this device's public key.
    /// </summary>
    internal async Task<AuthSession> LoginWithQrAsync(AccountQrCode card, string publicKey)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/auth/anytls-qr-login", new { code = card.Code, accountNumber = card.AccountNumber, platform = "windows", deviceName = Environment.MachineName, devicePublicKey = publicKey });
        return ParseAuth(response.RootElement, "");
    }

    /// <summary>
    /// Makes two calls with the same session: it first reads the account number from the
    /// subscription, then requests a login code with the password. It joins a fixed prefix,
    /// version, number and code with colons and parses the result. If parsing fails, it throws
    /// InvalidQRLoginCode.
    /// </summary>
    internal async Task<AccountQrCode> IssueAccountQrAsync(AuthSession session, string password)
    {
        using var profile = await SendAsync(HttpMethod.Get, "/v1/me/subscription", accessToken: session.AccessToken);
        var number = profile.RootElement.GetProperty("accountNumber").GetString();
        using var response = await SendAsync(HttpMethod.Post, "/v1/me/anytls-qr-login", new { password }, accessToken: session.AccessToken);
        return AccountQrCode.Parse("alrania:1:" + number + ":" + response.RootElement.GetProperty("code").GetString()) ?? throw new InvalidDataException("InvalidQRLoginCode");
    }

    /// <summary>
    /// Creates an account without user input. It needs an AnyTLS build and the store's permission,
    /// obtains a challenge for the store's automatic key, has the store sign it, and verifies.
    /// </summary>
    public async Task<AuthSession> DeviceAccountAsync(SessionStore sessions, string referral, string promotionSource = "", JsonElement? promotionSignal = null)
    {
        if (!configuration.AnyTLSOnly || !sessions.AutomaticRegistrationAllowed) throw new InvalidOperationException("AuthRequired");
        var material = sessions.AutomaticMaterial();
        using var challenge = await SendAsync(HttpMethod.Post, "/v1/auth/anytls-device/challenges", new { devicePublicKey = material.PublicKey, platform = "windows" });
        var challengeId = challenge.RootElement.GetProperty("challengeId").GetString();
        // The store signs the challenge together with password, referral, promotion source and the
        // raw promotion JSON text, which is empty when no signal is given.
        var signature = sessions.SignAutomaticChallenge(challengeId!, material.Password, referral, promotionSource, promotionSignal?.GetRawText() ?? "");
        var payload = new Dictionary<string, object?> { ["challengeId"] = challengeId, ["signature"] = signature, ["password"] = material.Password, ["devicePublicKey"] = material.PublicKey, ["platform"] = "windows", ["deviceName"] = Environment.MachineName, ["referralCode"] = referral, ["promotionSource"] = promotionSource };
        if (promotionSignal is { } promotion) payload["promotionSignal"] = promotion;
        using var response = await SendAsync(HttpMethod.Post, "/v1/auth/anytls-device/verify", payload);
        return ParseAuth(response.RootElement, "");
    }

    /// <summary>
    /// Same shape as the registration challenge, for password reset.
    /// </summary>
    public async Task<(string Challenge, string? DevelopmentCode)> RequestPasswordResetChallengeAsync(string email)
    {
        using var payload = await SendAsync(HttpMethod.Post, "/v1/auth/password/reset/challenges", new { email });
        var root = payload.RootElement;
        return (root.GetProperty("challengeId").GetString()!,
            root.TryGetProperty("developmentCode", out var code) ? code.GetString() : null);
    }

    /// <summary>
    /// Completes a reset and signs in with the new password, registering this device's key.
    /// </summary>
    public async Task<AuthSession> ResetPasswordAsync(string challengeId, string code, string newPassword, string email, string publicKey)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/auth/password/reset/verify", new { challengeId, code, newPassword, deviceName = Environment.MachineName, platform = "windows", devicePublicKey = publicKey });
        return ParseAuth(response.RootElement, email);
    }

    /// <summary>
    /// The reply is disposed without being read; only a failure status matters, and it throws.
    /// </summary>
    public async Task ChangePasswordAsync(AuthSession session, string currentPassword, string newPassword)
    {
        (await SendAsync(HttpMethod.Post, "/v1/me/password/change", new { currentPassword, newPassword }, session.AccessToken)).Dispose();
    }

    /// <summary>
    /// Shared session parser. Every field is read with GetProperty, so a missing field throws
    /// KeyNotFoundException. The reply's email wins when present (null becomes ""); otherwise the
    /// caller's email is used.
    /// </summary>
    private static AuthSession ParseAuth(JsonElement value, string email)
    {
        var accessToken = value.GetProperty("accessToken").GetString()!;
        var accessExpiresAt = value.GetProperty("accessExpiresAt").GetDateTimeOffset();
        var refreshToken = value.GetProperty("refreshToken").GetString()!;
        var refreshExpiresAt = value.GetProperty("refreshExpiresAt").GetDateTimeOffset();
        var userId = value.GetProperty("userId").GetString()!;
        var deviceId = value.GetProperty("deviceId").GetString()!;
        return new(
            accessToken,
            accessExpiresAt,
            refreshToken,
            refreshExpiresAt,
            userId,
            deviceId,
            value.TryGetProperty("email", out var responseEmail) ? responseEmail.GetString() ?? "" : email,
            value.GetProperty("referralCode").GetString() ?? "");
    }

    /// <summary>
    /// Sends the session's RefreshRetryKey as the Idempotency-Key header. Email and referral code
    /// are carried over from the current session rather than read from the reply.
    /// </summary>
    public async Task<AuthSession> RefreshAsync(AuthSession current)
    {
        using var payload = await SendAsync(HttpMethod.Post, "/v1/auth/token/refresh", new { refreshToken = current.RefreshToken }, accessToken: null, idempotencyKey: current.RefreshRetryKey);
        var root = payload.RootElement;
        return new(
            root.GetProperty("accessToken").GetString()!,
            root.GetProperty("accessExpiresAt").GetDateTimeOffset(),
            root.GetProperty("refreshToken").GetString()!,
            root.GetProperty("refreshExpiresAt").GetDateTimeOffset(),
            root.GetProperty("userId").GetString()!,
            root.GetProperty("deviceId").GetString()!,
            current.Email,
            current.ReferralCode);
    }

    /// <summary>
    /// A null quotaBytes becomes a null quota. originalPriceFen falls back to priceFen, which makes
    /// SavingsPercent 0. Otherwise the saving is rounded and clamped to 1..99. Example: 1500
    /// against 2000 gives 100 − 75 = 25. 1999 against 2000 rounds 0.05 to 0 and is lifted to 1. 1
    /// against 1000 rounds 99.9 to 100 and is capped at 99.
    /// </summary>
    public async Task<IReadOnlyList<PlanOffer>> PlansAsync()
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/catalog/plans");
        return root.RootElement.GetProperty("plans").EnumerateArray()
            .Select(value => new PlanOffer(
                value.GetProperty("id").GetString()!,
                value.GetProperty("displayName").GetString()!,
                value.GetProperty("quotaBytes").ValueKind == JsonValueKind.Null ? null : value.GetProperty("quotaBytes").GetInt64(),
                value.GetProperty("durationMonths").GetInt32(),
                value.GetProperty("priceFen").GetInt64(),
                value.TryGetProperty("originalPriceFen", out var original) ? original.GetInt64() : value.GetProperty("priceFen").GetInt64()))
            .Select(plan => plan with
            {
                SavingsPercent = plan.OriginalPriceFen > plan.PriceFen
                    ? (int)Math.Clamp(Math.Round(100d - plan.PriceFen * 100d / plan.OriginalPriceFen), 1d, 99d)
                    : 0
            }).ToArray();
    }

    /// <summary>
    /// AnyTLS builds read the subscription route; others read usage. Both replies carry an
    /// entitlement object.
    /// </summary>
    public async Task<EntitlementView> EntitlementAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, configuration.AnyTLSOnly ? "/v1/me/subscription" : "/v1/me/usage", accessToken: session.AccessToken);
        return ParseEntitlement(root.RootElement.GetProperty("entitlement"));
    }

    /// <summary>
    /// Missing optional fields default to empty text or 0, and trafficState falls back to "normal"
    /// when null. expiresAt is parsed only when it is a string.
    /// </summary>
    public async Task<RestrictionView> RestrictionsAsync(AuthSession session)
    {
        using var payload = await SendAsync(HttpMethod.Get, "/v1/me/restrictions", accessToken: session.AccessToken);
        var value = payload.RootElement;
        return new(
            value.GetProperty("promotionEligible").GetBoolean(),
            value.TryGetProperty("promotionReason", out var reason) ? reason.GetString() ?? "" : "",
            value.GetProperty("trafficState").GetString() ?? "normal",
            value.TryGetProperty("rateLimitKbps", out var limit) ? limit.GetInt32() : 0,
            value.TryGetProperty("reasonCode", out var code) ? code.GetString() ?? "" : "",
            value.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.String ? expires.GetDateTimeOffset() : null,
            value.TryGetProperty("appealAction", out var action) ? action.GetString() ?? "" : "");
    }

    /// <summary>
    /// The subscription route is used only for AnyTLS builds that skip details. Missing daily or
    /// devices arrays become empty, and a subscription that is absent or not an object stays null.
    /// </summary>
    public async Task<(
        EntitlementView Entitlement,
        SubscriptionView? Subscription,
        IReadOnlyList<DailyUsageView> Days,
        IReadOnlyList<DeviceUsageView> Devices,
        string? AccountNumber)> UsageAsync(AuthSession session, bool includeDetails = true)
    {
        using var root = await SendAsync(HttpMethod.Get, configuration.AnyTLSOnly && !includeDetails ? "/v1/me/subscription" : "/v1/me/usage", accessToken: session.AccessToken);
        var entitlement = ParseEntitlement(root.RootElement.GetProperty("entitlement"));
        SubscriptionView? subscription = null;
        if (root.RootElement.TryGetProperty("subscription", out var value) && value.ValueKind == JsonValueKind.Object)
            subscription = new(
                value.GetProperty("planId").GetString() ?? "",
                value.TryGetProperty("startsAt", out var starts) ? starts.GetDateTimeOffset() : null,
                value.TryGetProperty("endsAt", out var ends) ? ends.GetDateTimeOffset() : null,
                value.GetProperty("status").GetString() ?? "");
        var daily = root.RootElement.TryGetProperty("daily", out var days)
            ? days.EnumerateArray().Select(value => new DailyUsageView(value.GetProperty("day").GetString() ?? "", value.GetProperty("uploadBytes").GetInt64(), value.GetProperty("downloadBytes").GetInt64())).ToArray()
            : Array.Empty<DailyUsageView>();
        var devices = root.RootElement.TryGetProperty("devices", out var deviceRows)
            ? deviceRows.EnumerateArray().Select(value => new DeviceUsageView(value.GetProperty("deviceId").GetString() ?? "", value.GetProperty("name").GetString() ?? "Device", value.GetProperty("uploadBytes").GetInt64(), value.GetProperty("downloadBytes").GetInt64())).ToArray()
            : Array.Empty<DeviceUsageView>();
        var accountNumber = root.RootElement.TryGetProperty("accountNumber", out var number) ? number.GetString() : null;
        return (entitlement, subscription, daily, devices, accountNumber);
    }

    /// <summary>
    /// The session is not used; the catalog request carries no access token.
    /// </summary>
    public Task<IReadOnlyList<NodeView>> NodesAsync(AuthSession? session = null) => AnyTLSNodesAsync();

    /// <summary>
    /// Fetches the node catalog, keeping the raw body and ETag in fields and on disk. Every node
    /// must have exactly one endpoint with an accepted protocol; otherwise the whole call fails,
    /// not just that node.
    /// </summary>
    private async Task<IReadOnlyList<NodeView>> AnyTLSNodesAsync()
    {
        // Makes sure the app directories exist before the cache files are read or written.
        AppPaths.Ensure();
        // ??= loads each file once per instance; after that, the fields are the source.
        nodeCatalogBody ??= File.Exists(AppPaths.NodeCatalogPath) ? await File.ReadAllTextAsync(AppPaths.NodeCatalogPath) : null;
        nodeCatalogETag ??= File.Exists(AppPaths.NodeCatalogETagPath) ? await File.ReadAllTextAsync(AppPaths.NodeCatalogETagPath) : null;
        string? responseETag = null;
        var notModified = false;
        try
        {
            // Hands over the cached ETag (only when a cached body exists) and the cached body,
            // plus a callback that records the reply's ETag and whether it was a 304.
            using var root = await SendAnyTLSAsync(
                HttpMethod.Get, "/v2/client/nodes",
                ifNoneMatch: string.IsNullOrWhiteSpace(nodeCatalogBody) ? null : nodeCatalogETag, notModifiedBody: nodeCatalogBody,
                inspectResponse: response => { responseETag = response.Headers.ETag?.ToString(); notModified = response.StatusCode == HttpStatusCode.NotModified; });
            var nodes = new List<NodeView>();
            foreach (var value in root.RootElement.GetProperty("nodes").EnumerateArray())
            {
                var endpoints = value.GetProperty("endpoints").EnumerateArray().ToArray();
                // Nodes with zero or several endpoints fail the call with UnsupportedProtocol.
                if (endpoints.Length != 1) throw new InvalidOperationException("UnsupportedProtocol");
                var endpoint = endpoints[0];
                var endpointProtocol = endpoint.GetProperty("protocol").GetString();
                // anytls is always accepted; ss is accepted only when DevelopmentFeatures is on.
                if (endpointProtocol != "anytls" && (!configuration.DevelopmentFeatures || endpointProtocol != "ss")) throw new InvalidOperationException("UnsupportedProtocol");
                var address = endpoint.GetProperty("address").GetString();
                var port = endpoint.GetProperty("port").GetInt32();
                var sni = endpoint.GetProperty("serverName").GetString();
                var pin = endpoint.GetProperty("certificatePin").GetString();
                // The certificate pin may be null; TLS pins come from ReadPins, so only "sha256/"
                // strings are kept.
                var probe = new NodeProbe(address!, port, sni!, pin, ReadPins(endpoint));
                // Protocol list, recommended protocol and endpoint list are all built from the
                // single endpoint, which is marked enabled; a missing endpoint id becomes "" and a
                // missing catalogRevision becomes 0.
                nodes.Add(new(
                    value.GetProperty("id").GetString()!,
                    value.GetProperty("displayName").GetString()!,
                    value.GetProperty("regionCode").GetString() ?? "",
                    value.GetProperty("city").GetString() ?? "",
                    value.GetProperty("status").GetString() ?? "unknown",
                    value.TryGetProperty("loadPercent", out var load) ? load.GetInt32() : 0,
                    value.GetProperty("supportsIPv6").GetBoolean(),
                    value.GetProperty("recommended").GetBoolean(),
                    probe,
                    [endpointProtocol!],
                    endpointProtocol!,
                    [new ProtocolEndpoint(endpointProtocol!, probe.Address, probe.Port, probe.ServerName, probe.CertificatePin, true, probe.TlsPins, endpoint.TryGetProperty("id", out var endpointId) ? endpointId.GetString() ?? "" : "")])
                    { CatalogRevision = value.TryGetProperty("catalogRevision", out var revision) ? revision.GetInt64() : 0 });
            }
            // After a fresh reply, the old ETag file is deleted before the body is written. An
            // interruption partway through therefore leaves a body without an ETag, never an old
            // ETag paired with a new body. A blank new ETag is not written to disk.
            if (!notModified)
            {
                File.Delete(AppPaths.NodeCatalogETagPath);
                nodeCatalogETag = null;
                await File.WriteAllTextAsync(AppPaths.NodeCatalogPath, root.RootElement.GetRawText());
                nodeCatalogBody = root.RootElement.GetRawText();
                if (!string.IsNullOrWhiteSpace(responseETag)) await File.WriteAllTextAsync(AppPaths.NodeCatalogETagPath, responseETag);
                nodeCatalogETag = responseETag;
            }
            return nodes;
        }
        catch when (notModified)
        { nodeCatalogBody = null; nodeCatalogETag = null; File.Delete(AppPaths.NodeCatalogETagPath); File.Delete(AppPaths.NodeCatalogPath); throw; }
    }

    /// <summary>
    /// Measures TCP connect plus TLS handshake time, in milliseconds, within a 2-second budget. Any
    /// failure is logged and returns null.
    /// </summary>
    public static async Task<long?> MeasureLatencyAsync(NodeView node)
    {
        try
        {
            // Started before the lookup and connect, so the figure includes DNS time when the host
            // is not cached.
            var started = Stopwatch.StartNew();
            // AnyTLS builds force an IPv4 socket, matching the IPv4-only address cache.
            using var tcp = BuildConfiguration.Current.AnyTLSOnly ? new TcpClient(AddressFamily.InterNetwork) : new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (BuildConfiguration.Current.AnyTLSOnly)
            {
                // Uses addresses cached by PrepareTransportAsync when present; otherwise resolves,
                // keeps only IPv4 and caches the result for later calls.
                var addresses = probeAddresses.GetValueOrDefault(node.Probe.Address)
                    ?? (await Dns.GetHostAddressesAsync(node.Probe.Address, timeout.Token))
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                probeAddresses[node.Probe.Address] = addresses;
                await tcp.ConnectAsync(addresses, node.Probe.Port, timeout.Token);
            }
            else await tcp.ConnectAsync(node.Probe.Address, node.Probe.Port, timeout.Token);
            // For ss nodes, the certificate must pass platform validation with no errors. For
            // other nodes, chain errors are ignored, but the host name must match and the
            // certificate must match the node's pins through NodePinMatches.
            using var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, errors) =>
                certificate is not null && (node.RecommendedProtocol == "ss"
                    ? errors == SslPolicyErrors.None
                    : (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && NodePinMatches(certificate, node.Probe)));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = node.Probe.ServerName,
                EnabledSslProtocols = node.RecommendedProtocol == "ss" ? SslProtocols.Tls13 : SslProtocols.None
            }, timeout.Token);
            return started.ElapsedMilliseconds;
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("nodes.latency", exception);
            return null;
        }
    }

    /// <summary>
    /// Asks for a price and rejects a reply that does not match the request or is inconsistent. The
    /// plan must be echoed, the coupon must match ignoring case, the amounts must be non-negative
    /// with discount ≤ original, and payable must equal original − discount. For example, original
    /// 3000 with discount 500 must report payable 2500; otherwise OrderPriceChanged is thrown.
    /// </summary>
    public async Task<(string CouponCode, long OriginalFen, long DiscountFen, long PayableFen)> CheckoutQuoteAsync(
        AuthSession session,
        string planId,
        string couponCode)
    {
        using var body = await SendAsync(HttpMethod.Post, "/v1/orders/quote",
            new { planId, couponCode }, accessToken: session.AccessToken);
        var root = body.RootElement;
        var acceptedCode = root.GetProperty("couponCode").GetString() ?? "";
        var payable = root.GetProperty("payableFen").GetInt64();
        var original = root.GetProperty("originalFen").GetInt64();
        var discount = root.GetProperty("discountFen").GetInt64();
        if (root.GetProperty("planId").GetString() != planId ||
            !acceptedCode.Equals(couponCode, StringComparison.OrdinalIgnoreCase) ||
            original < 0 || discount < 0 || discount > original || payable != original - discount)
            throw new InvalidDataException("OrderPriceChanged");
        return (acceptedCode, original, discount, payable);
    }

    /// <summary>
    /// Keeps coupons that are usable now and priced for this plan, takes the plan's payable amount
    /// from each, and orders them by soonest expiry first.
    /// </summary>
    public async Task<IReadOnlyList<(string Code, long PayableFen, DateTimeOffset ExpiresAt)>> CheckoutCouponsAsync(AuthSession session, string planId)
    {
        var coupons = await WalletCouponsAsync(session);
        var now = DateTimeOffset.UtcNow;
        return coupons.Where(coupon => coupon.IsAvailable(now) && coupon.PayableByPlan.ContainsKey(planId))
            .Select(coupon => (coupon.Code, coupon.PayableByPlan[planId], coupon.ExpiresAt)).OrderBy(coupon => coupon.ExpiresAt).ToArray();
    }

    /// <summary>
    /// Skips any coupon with an empty code, an unparseable expiresAt, or a startsAt that is present
    /// and not null but unparseable. Per-plan prices that are not non-negative 64-bit integers are
    /// dropped, and a missing status becomes "".
    /// </summary>
    internal async Task<IReadOnlyList<WalletCoupon>> WalletCouponsAsync(AuthSession session)
    {
        using var body = await SendAsync(HttpMethod.Get, "/v1/me/coupons", accessToken: session.AccessToken);
        var values = new List<WalletCoupon>();
        foreach (var value in body.RootElement.GetProperty("coupons").EnumerateArray())
        {
            var code = value.GetProperty("code").GetString();
            if (code is null || code.Length == 0 || !value.GetProperty("expiresAt").TryGetDateTimeOffset(out var expires)) continue;
            DateTimeOffset? starts = null;
            if (value.TryGetProperty("startsAt", out var start) && start.ValueKind != JsonValueKind.Null)
            {
                if (!start.TryGetDateTimeOffset(out var instant)) continue;
                starts = instant;
            }
            var payable = new Dictionary<string, long>();
            if (value.TryGetProperty("payableByPlan", out var prices) && prices.ValueKind == JsonValueKind.Object)
                foreach (var price in prices.EnumerateObject())
                    if (price.Value.ValueKind == JsonValueKind.Number && price.Value.TryGetInt64(out var fen) && fen >= 0) payable[price.Name] = fen;
            values.Add(new(code, value.TryGetProperty("status", out var status) ? status.GetString() ?? "" : "", starts, expires, payable));
        }
        return values;
    }

    /// <summary>
    /// The idempotency key travels in the JSON body here, not as a header.
    /// </summary>
    internal async Task<OrderView> CreateCheckoutOrderAsync(AuthSession session, string planId, string couponCode, string idempotencyKey)
    {
        using var body = await SendAsync(HttpMethod.Post, "/v1/orders",
            new { planId, couponCode, idempotencyKey },
            accessToken: session.AccessToken);
        return ParseOrder(body.RootElement);
    }

    /// <summary>
    /// Checks the id before it is put into the path, and rejects a reply describing a different
    /// order.
    /// </summary>
    internal async Task<OrderView> CheckoutOrderAsync(AuthSession session, string orderId)
    {
        ValidateOrderId(orderId);
        using var body = await SendAsync(HttpMethod.Get, "/v1/orders/" + orderId, accessToken: session.AccessToken);
        var order = ParseOrder(body.RootElement);
        if (order.Id != orderId) throw new InvalidDataException("OrderUnavailable");
        return order;
    }

    /// <summary>
    /// Returns null when the order is already paid or a mock payment completed, and returns a
    /// checked web address when a hosted payment page is needed. Every other outcome throws.
    /// </summary>
    internal async Task<Uri?> PayCheckoutOrderAsync(AuthSession session, string orderId, string paymentType)
    {
        ValidateOrderId(orderId);
        // Only the two listed payment type strings are sent; anything else throws before any
        // request.
        if (paymentType is not ("alipay" or "wxpay")) throw new InvalidOperationException("InvalidPaymentType");
        using var payment = await SendAsync(HttpMethod.Post, "/v1/orders/" + orderId + "/pay", new { paymentType, device = "pc" }, accessToken: session.AccessToken);
        var root = payment.RootElement;
        if (root.GetProperty("id").GetString() != orderId) throw new InvalidDataException("OrderUnavailable");
        // Status is read twice; paid returns at once, and anything other than paid or pending is
        // an error.
        if (root.GetProperty("status").GetString() == "paid") return null;
        if (root.GetProperty("status").GetString() != "pending") throw new InvalidOperationException("OrderUnavailable");
        var checkout = root.GetProperty("checkout");
        var mode = checkout.GetProperty("mode").GetString();
        // Mock mode pays through a separate call, then reads the order again to confirm it is
        // paid; if it is not, PaymentPending is thrown.
        if (mode == "mock")
        {
            (await SendAsync(HttpMethod.Post, "/v1/orders/" + orderId + "/mock-pay", new { }, accessToken: session.AccessToken)).Dispose();
            if ((await CheckoutOrderAsync(session, orderId)).Status != "paid") throw new InvalidOperationException("PaymentPending");
            return null;
        }
        // The mode must be one of the listed hosted modes, and the url field must pass
        // TrustedWebUrl.Resolve; otherwise PaymentProviderUnavailable is thrown.
        if (mode is "alipay" or "wechat" or "redirect" or "epay" && checkout.TryGetProperty("url", out var url) &&
            TrustedWebUrl.Resolve(url.GetString()) is { } redirect) return redirect;
        throw new InvalidOperationException("PaymentProviderUnavailable");
    }

    /// <summary>
    /// Ids are concatenated into request paths, so only 1 to 128 ASCII letters, digits, '-' and '_'
    /// are allowed. "ord_12-a" passes, while "../x" or an empty string throws OrderUnavailable.
    /// </summary>
    private static void ValidateOrderId(string id)
    {
        if (id.Length is < 1 or > 128 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new InvalidDataException("OrderUnavailable");
    }

    /// <summary>
    /// Also used for order lists, so one bad id or negative price fails the whole list.
    /// </summary>
    private static OrderView ParseOrder(JsonElement value)
    {
        var id = value.GetProperty("id").GetString() ?? "";
        ValidateOrderId(id);
        var price = value.GetProperty("priceFen").GetInt64();
        if (price < 0) throw new InvalidDataException("OrderUnavailable");
        return new(id, value.GetProperty("planId").GetString() ?? "", price,
            value.GetProperty("status").GetString() ?? "", value.GetProperty("createdAt").GetDateTimeOffset());
    }

    /// <summary>
    /// Fetches support chat settings and checks them before use. The identifier must be "anytls:"
    /// plus the user id when signed in, or empty when anonymous. The base URL must resolve to a
    /// bare origin, and the page is always built from BaseUri rather than from the reply.
    /// </summary>
    internal async Task<(Uri Page, Uri BaseUri, Dictionary<string, string> Values)> SupportSessionAsync(AuthSession? session)
    {
        using var payload = await SendAsync(HttpMethod.Get, "/v1/client/support", accessToken: session?.AccessToken);
        var values = new Dictionary<string, string>();
        foreach (var key in new[] { "baseUrl", "websiteToken", "identifier", "identifierHash", "name" })
            values[key] = payload.RootElement.GetProperty(key).GetString() ?? "";
        var anonymousIdentifier = session is null ? "" : "anytls:" + session.UserId;
        var expectedIdentifier = values["identifier"];
        var identifierHash = values["identifierHash"];
        var stableIdentifier = expectedIdentifier == anonymousIdentifier;
        // A mismatched identifier always throws. When it matches, the hash must be empty for
        // anonymous use or exactly 64 lowercase hex characters when signed in, and the website
        // token must not be empty.
        if (stableIdentifier && (anonymousIdentifier.Length == 0
            ? identifierHash.Length != 0
            : !System.Text.RegularExpressions.Regex.IsMatch(identifierHash, @"\A[a-f0-9]{64}\z")) ||
            values["websiteToken"].Length == 0 || !stableIdentifier) throw new InvalidDataException("SupportUnavailable");
        var baseUri = TrustedWebUrl.Resolve(values["baseUrl"]);
        // The base must have path "/", no query and no fragment; "…/chat?x=1" would be rejected.
        if (baseUri is null || baseUri.AbsolutePath != "/" || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0)
            throw new InvalidDataException("SupportUnavailable");
        var page = TrustedWebUrl.Resolve(new Uri(BaseUri, "/support/chat").AbsoluteUri) ?? throw new InvalidDataException("SupportUnavailable");
        return (page, baseUri, values);
    }

    /// <summary>
    /// The node id defaults to empty, which ParseAnyTLSBootstrap treats like "auto".
    /// </summary>
    public Task<BootstrapProfile> BootstrapAsync(AuthSession session, string nodeId = "") => AnyTLSBootstrapAsync(session, nodeId);

    private async Task<BootstrapProfile> AnyTLSBootstrapAsync(AuthSession session, string nodeId)
    {
        // Development builds ask for whatever transport is currently active; other builds ask for
        // anytls only.
        var requestedTransport = configuration.DevelopmentFeatures ? "active" : "anytls";
        using var root = await SendAnyTLSAsync(HttpMethod.Post, "/v2/client/bootstrap", new { nodeId, protocol = requestedTransport }, accessToken: session.AccessToken);
        // The inner-trust version is awaited only in development builds; other builds pass 0.
        return ParseAnyTLSBootstrap(root.RootElement, nodeId, configuration.DevelopmentFeatures, configuration.DevelopmentFeatures ? await nodeCAVersion.Value : 0);
    }

    /// <summary>
    /// Turns a bootstrap reply into a connection profile, throwing on any rule break. The rules
    /// cover protocol and version, node identity, endpoint agreement, whether the shadowTLS block
    /// is present, ss settings, inner-trust requirements, entitlement, and credential reuse.
    /// </summary>
    internal static BootstrapProfile ParseAnyTLSBootstrap(JsonElement value, string nodeId, bool developmentFeatures, int nodeCAVersion = 0)
    {
        var protocol = value.GetProperty("protocol").GetString();
        // protocolVersion must be 1 for ss and 2 for anytls.
        if (protocol != "anytls" && (!developmentFeatures || protocol != "ss") ||
            value.GetProperty("protocolVersion").GetInt32() != (protocol == "ss" ? 1 : 2)) throw new InvalidOperationException("UnsupportedProtocol");
        var returnedNodeId = value.GetProperty("nodeId").GetString();
        // The returned id must not be blank. When a specific node was requested (neither empty nor
        // "auto"), the returned id must equal it. Development builds also accept a different node
        // when requestedNodeId echoes the request.
        if (string.IsNullOrWhiteSpace(returnedNodeId) || !string.IsNullOrEmpty(nodeId) && nodeId != "auto" && returnedNodeId != nodeId &&
            (!developmentFeatures || !value.TryGetProperty("requestedNodeId", out var requestedNode) || requestedNode.GetString() != nodeId)) throw new InvalidDataException("NodeUnavailable");
        var endpoint = value.GetProperty("endpoint");
        // The endpoint must repeat the top-level protocol and be enabled.
        if (endpoint.GetProperty("protocol").GetString() != protocol || !endpoint.GetProperty("enabled").GetBoolean()) throw new InvalidOperationException("UnsupportedProtocol");
        ShadowTLSProfile? shadowTLS = null;
        // Development builds require a shadowTLS object; other builds reject any shadowTLS
        // property.
        if (developmentFeatures)
        {
            if (!value.TryGetProperty("shadowTLS", out var item) || item.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("AnyTLSShadowTLSUnavailable");
            shadowTLS = new(item.GetProperty("port").GetInt32(), item.GetProperty("serverName").GetString() ?? "", item.GetProperty("credential").GetString() ?? "");
        }
        else if (value.TryGetProperty("shadowTLS", out _)) throw new InvalidOperationException("AnyTLSShadowTLSUnavailable");
        var trustCertificate = endpoint.TryGetProperty("trustCertificate", out var trust) ? trust.GetString() ?? "" : "";
        var sni = endpoint.GetProperty("serverName").GetString();
        var port = endpoint.GetProperty("port").GetInt32();
        // ss profiles must use aes-128-gcm and carry no certificate pin, TLS pins or trust
        // certificate.
        if (protocol == "ss" && (endpoint.GetProperty("cipher").GetString() != "aes-128-gcm" ||
            endpoint.GetProperty("certificatePin").GetString() != "" || ReadPins(endpoint).Count != 0 || !string.IsNullOrWhiteSpace(trustCertificate))) throw new InvalidDataException("UnsupportedProtocol");
        // When the server name has a nonzero minimum node-CA version, or a development reply
        // carries a trust certificate, anytls is accepted only if every condition holds. The build
        // must be a development build, the local version must be at least the minimum, and
        // shadowTLS and a trust certificate must be present. The node id must exactly equal the
        // request, so "auto" fails. The address must equal the server name, and shadowTLS must use
        // a different port and server name. A non-development build with a nonzero minimum is
        // always rejected.
        var minVersion = MihomoDelay.NodeCAMinVersion(sni);
        if (protocol == "anytls" && (minVersion > 0 || (developmentFeatures && trustCertificate.Length > 0)) &&
            !(developmentFeatures && minVersion != 0 && nodeCAVersion >= minVersion && shadowTLS is not null && !string.IsNullOrWhiteSpace(trustCertificate) && returnedNodeId == nodeId &&
              endpoint.GetProperty("address").GetString() == sni && shadowTLS.Port != port && !shadowTLS.ServerName.Equals(sni, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("AnyTLSShadowTLSUnavailable");
        var entitlement = ParseEntitlement(value.GetProperty("entitlement"));
        // A denied entitlement throws its own reason, or SubscriptionRequired when the reason is
        // blank.
        if (!entitlement.Allowed) throw new InvalidOperationException(string.IsNullOrWhiteSpace(entitlement.Reason) ? "SubscriptionRequired" : entitlement.Reason);
        var credential = value.GetProperty("credential").GetString();
        // A shadowTLS credential equal to the main credential is rejected. With no shadowTLS, the
        // left side is null, so a JSON-null credential also throws here.
        if (shadowTLS?.Credential == credential) throw new InvalidOperationException("AnyTLSShadowTLSUnavailable");
        return new(
            returnedNodeId,
            protocol,
            endpoint.GetProperty("address").GetString()!,
            port,
            sni!,
            endpoint.GetProperty("certificatePin").GetString()!,
            credential!,
            ReadPins(endpoint),
            value.TryGetProperty("endpointId", out var endpointId) ? endpointId.GetString() ?? "" : "",
            value.GetProperty("catalogRevision").GetInt64(),
            trustCertificate,
            shadowTLS);
    }

    /// <summary>
    /// Only "ss" or "anytls" are accepted; any other value throws.
    /// </summary>
    public async Task<string> ActiveAnyTLSProtocolAsync()
    {
        using var response = await SendAnyTLSAsync(HttpMethod.Get, "/v2/client/protocol-policy");
        var value = response.RootElement.GetProperty("protocol").GetString();
        if (value is not "ss" and not "anytls") throw new InvalidDataException("UnsupportedProtocol");
        return value;
    }

    /// <summary>
    /// Counterpart of SendAsync for the AnyTLS origin. It always encrypts, always calls
    /// inspectResponse after decryption, lets transport exceptions propagate unwrapped, and has no
    /// risk-challenge handling. The returned document is owned and disposed by the caller.
    /// </summary>
    private async Task<JsonDocument> SendAnyTLSAsync(HttpMethod method, string path, object? body = null, string? accessToken = null,
        string? ifNoneMatch = null, string? notModifiedBody = null, Action<HttpResponseMessage>? inspectResponse = null)
    {
        if (anyTLSHttp is null) throw new InvalidOperationException("UnsupportedProtocol");
        using var request = new HttpRequestMessage(method, new Uri(configuration.AnyTLSControlPlane!, path));
        // Adds the response-encryption headers to the request and must outlive the Decrypt call;
        // the using disposes its key only after decryption.
        using var encryption = new ResponseEncryption(request);
        if (path == "/v2/client/nodes" && configuration.DevelopmentFeatures) request.Headers.TryAddWithoutValidation("X-Torvero-Node-Copies", "2");
        // Development builds tag bootstrap and catalog calls with the policy header and, when the
        // version check returned a positive number, with "node-ca-v" plus that number, for example
        // "node-ca-v3".
        if (path is "/v2/client/bootstrap" or "/v2/client/nodes" && configuration.DevelopmentFeatures)
        {
            request.Headers.TryAddWithoutValidation("X-Torvero-Protocol-Policy", "1");
            var innerTrustVersion = await nodeCAVersion.Value;
            if (innerTrustVersion > 0) request.Headers.TryAddWithoutValidation("X-Torvero-AnyTLS-Inner-Trust", $"node-ca-v{innerTrustVersion}");
        }
        if (path == "/v2/client/bootstrap" && configuration.DevelopmentFeatures) request.Headers.TryAddWithoutValidation("X-Torvero-AnyTLS-Transport", "shadowtls-v3-tls");
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await anyTLSHttp.SendAsync(request);
        // The body is decrypted before anything inspects it, including the status callback.
        var text = encryption.Decrypt(request, response, await response.Content.ReadAsStringAsync());
        inspectResponse?.Invoke(response);
        // A blank body parses as "{}", so an error without a body still produces a code from the
        // status.
        var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        if (!response.IsSuccessStatusCode)
        {
            // The server's error field wins; otherwise 401 maps to AuthRequired and every other
            // failure to ControlPlaneUnavailable.
            var code = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : response.StatusCode == HttpStatusCode.Unauthorized ? "AuthRequired" : "ControlPlaneUnavailable";
            document.Dispose();
            throw new InvalidOperationException(code);
        }
        return document;
    }

    internal sealed partial class ResponseEncryption : IDisposable
    {
        /// <summary>
        /// Sent on every encrypted request to name the key agreement and cipher suite in use.
        /// </summary>
        internal const string Version = "p256-hkdf-sha256-aes256gcm-v1";
        /// <summary>
        /// Plaintext size limit of 16 MiB, that is 16,777,216 bytes.
        /// </summary>
        private const int MaxPlaintext = 16 * 1024 * 1024;
        /// <summary>
        /// A new P-256 key pair for every request, so no two requests share response key material.
        /// </summary>
        private readonly ECDiffieHellman pair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// 32 random bytes per request, sent base64-encoded as the response nonce header.
        /// </summary>
        private readonly byte[] salt = RandomNumberGenerator.GetBytes(32);
        private readonly string publicKey;
        private readonly string nonce;
        private int consumed;
        /// <summary>
        /// Must be created before the request is sent, because it adds the version, public key and
        /// nonce headers to that same request message.
        /// </summary>
        internal ResponseEncryption(HttpRequestMessage request)
        {
            publicKey = Convert.ToBase64String(pair.ExportSubjectPublicKeyInfo());
            nonce = Convert.ToBase64String(salt);
            request.Headers.Add(VersionHeader, Version);
            request.Headers.Add(KeyHeader, publicKey);
            request.Headers.Add("X-Torvero-Response-Nonce", nonce);
        }
        /// <summary>
        /// Releases the private key and zeroes the salt; the senders' using blocks run this right
        /// after decryption.
        /// </summary>
        public void Dispose() { pair.Dispose(); CryptographicOperations.ZeroMemory(salt); }
    }

    /// <summary>
    /// Reads the telemetry disclosure; every field is required.
    /// </summary>
    public async Task<TrafficTelemetryDisclosure> TrafficTelemetryDisclosureAsync(AuthSession session)
    {
        using var response = await SendAsync(HttpMethod.Get, "/v1/privacy/traffic-telemetry", accessToken: session.AccessToken);
        var value = response.RootElement;
        return new(value.GetProperty("version").GetInt32(), value.GetProperty("acknowledged").GetBoolean(), value.GetProperty("privacyUrl").GetString() ?? "", value.GetProperty("retentionDays").GetInt32());
    }

    /// <summary>
    /// The reply is disposed unread; only a failure status matters.
    /// </summary>
    public async Task AcknowledgeTrafficTelemetryAsync(AuthSession session, int version)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/privacy/traffic-telemetry/acknowledge", new { version }, accessToken: session.AccessToken); }

    /// <summary>
    /// A device is marked current when its id equals the session's DeviceId; a missing name becomes
    /// "Device", and a non-string createdAt becomes null.
    /// </summary>
    public async Task<IReadOnlyList<DeviceView>> DevicesAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/devices", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("devices").EnumerateArray()
            .Select(value => new DeviceView(
                value.GetProperty("id").GetString()!,
                value.GetProperty("name").GetString() ?? "Device",
                value.GetProperty("platform").GetString() ?? "",
                value.GetProperty("id").GetString() == session.DeviceId,
                value.TryGetProperty("createdAt", out var createdAt) && createdAt.ValueKind == JsonValueKind.String ? createdAt.GetDateTimeOffset() : null))
            .ToArray();
    }

    /// <summary>
    /// Each order passes through ParseOrder, so a single invalid entry fails the whole list.
    /// </summary>
    public async Task<IReadOnlyList<OrderView>> OrdersAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/orders", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("orders").EnumerateArray().Select(ParseOrder).ToArray();
    }

    /// <summary>
    /// A reward's active flag comes from the server when it is a boolean; otherwise it is derived
    /// as not revoked, with a future expiry, and used below quota. Example: quota 1000, used 400,
    /// expiring tomorrow gives active; used 1000 gives inactive. Rewards are sorted by expiry, with
    /// null expiries first.
    /// </summary>
    public async Task<ReferralView> ReferralsAsync(AuthSession session)
    {
        using var payload = await SendAsync(HttpMethod.Get, "/v1/me/referrals", accessToken: session.AccessToken);
        var value = payload.RootElement;
        var rewards = value.TryGetProperty("rewards", out var items)
            ? items.EnumerateArray().Select(reward =>
            {
                var quota = reward.TryGetProperty("quotaBytes", out var quotaValue) ? quotaValue.GetInt64() : 0L;
                var used = reward.TryGetProperty("usedBytes", out var usedValue) ? usedValue.GetInt64() : 0L;
                DateTimeOffset? expires = reward.TryGetProperty("expiresAt", out var expiryValue) && expiryValue.ValueKind == JsonValueKind.String ? expiryValue.GetDateTimeOffset() : null;
                var revoked = reward.TryGetProperty("revokedAt", out var revokedValue) && revokedValue.ValueKind is not JsonValueKind.Null;
                var active = reward.TryGetProperty("active", out var activeValue) &&
                    activeValue.ValueKind is JsonValueKind.True or JsonValueKind.False ? activeValue.GetBoolean() :
                    !revoked && expires is { } instant && instant > DateTimeOffset.UtcNow && used < quota;
                return new ReferralRewardView(reward.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "", quota, used, expires, active);
            }).OrderBy(reward => reward.ExpiresAt).ToArray()
            : [];
        // activeRewardCount falls back to counting rewards whose Active is true.
        return new(value.TryGetProperty("code", out var codeValue) ? codeValue.GetString() ?? "" : "",
            value.TryGetProperty("shareUrl", out var shareValue) ? shareValue.GetString() ?? "" : "",
            value.TryGetProperty("invitedCount", out var invitedValue) ? invitedValue.GetInt32() : 0,
            value.TryGetProperty("activeRewardCount", out var activeValue) ? activeValue.GetInt32() : rewards.Count(item => item.Active),
            rewards);
    }

    /// <summary>
    /// Unlike ReferralsAsync, active here comes only from an explicit flag (missing means false,
    /// and a non-boolean throws), and rewards keep server order.
    /// </summary>
    public async Task<ReferralView> BindReferralAsync(AuthSession session, string code)
    {
        using var payload = await SendAsync(HttpMethod.Post, "/v1/me/referrals/bind", new { code }, accessToken: session.AccessToken);
        var value = payload.RootElement;
        var rewards = value.TryGetProperty("rewards", out var items)
            ? items.EnumerateArray().Select(reward => new ReferralRewardView(
                reward.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                reward.TryGetProperty("quotaBytes", out var quota) ? quota.GetInt64() : 0,
                reward.TryGetProperty("usedBytes", out var used) ? used.GetInt64() : 0,
                reward.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.String ? expires.GetDateTimeOffset() : null,
                reward.TryGetProperty("active", out var active) && active.GetBoolean())).ToArray()
            : [];
        return new(value.TryGetProperty("code", out var codeValue) ? codeValue.GetString() ?? "" : "",
            value.TryGetProperty("shareUrl", out var shareValue) ? shareValue.GetString() ?? "" : "",
            value.TryGetProperty("invitedCount", out var invitedValue) ? invitedValue.GetInt32() : 0,
            value.TryGetProperty("activeRewardCount", out var activeValue) ? activeValue.GetInt32() : rewards.Count(item => item.Active),
            rewards);
    }

    /// <summary>
    /// The device id is put into the path as given; the reply is disposed unread.
    /// </summary>
    public async Task DeleteDeviceAsync(AuthSession session, string deviceId)
    { using var response = await SendAsync(HttpMethod.Delete, "/v1/me/devices/" + deviceId, accessToken: session.AccessToken); }
    public async Task RenameDeviceAsync(AuthSession session, string deviceId, string name)
    { using var response = await SendAsync(HttpMethod.Patch, "/v1/me/devices/" + deviceId, new { name }, accessToken: session.AccessToken); }

    /// <summary>
    /// The heartbeat reply is itself the entitlement object, so it is parsed from the root.
    /// </summary>
    public async Task<EntitlementView> HeartbeatAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Post, "/v1/client/heartbeat", new { state = "connected" }, accessToken: session.AccessToken);
        return ParseEntitlement(root.RootElement);
    }

    /// <summary>
    /// A missing device name becomes "Device"; expiresAt is parsed only when it is a string.
    /// </summary>
    public async Task<IReadOnlyList<SessionView>> SessionsAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/sessions", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("sessions").EnumerateArray().Select(value => new SessionView(
            value.GetProperty("id").GetString()!,
            value.GetProperty("deviceName").GetString() ?? "Device",
            value.GetProperty("platform").GetString() ?? "",
            value.GetProperty("current").GetBoolean(),
            value.TryGetProperty("expiresAt", out var expiresAt) && expiresAt.ValueKind == JsonValueKind.String ? expiresAt.GetDateTimeOffset() : null)).ToArray();
    }
    /// <summary>
    /// Revokes one session by id; a failure status throws.
    /// </summary>
    public async Task RevokeSessionAsync(AuthSession session, string id)
    { using var response = await SendAsync(HttpMethod.Delete, "/v1/me/sessions/" + id, accessToken: session.AccessToken); }
    /// <summary>
    /// Revokes all sessions with an empty JSON body.
    /// </summary>
    public async Task RevokeAllSessionsAsync(AuthSession session)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/sessions/revoke-all", new { }, accessToken: session.AccessToken); }

    /// <summary>
    /// A notification counts as read when readAt is present and not null.
    /// </summary>
    public async Task<IReadOnlyList<NotificationView>> NotificationsAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/notifications", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("notifications").EnumerateArray().Select(value => new NotificationView(
            value.GetProperty("id").GetString()!, value.GetProperty("title").GetString() ?? "",
            value.GetProperty("body").GetString() ?? "", value.TryGetProperty("readAt", out var read) && read.ValueKind is not JsonValueKind.Null)).ToArray();
    }
    public async Task ReadNotificationAsync(AuthSession session, string id)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/notifications/" + id + "/read", new { }, accessToken: session.AccessToken); }

    /// <summary>
    /// A null ticket status falls back to "open".
    /// </summary>
    public async Task<IReadOnlyList<TicketView>> TicketsAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/tickets", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("tickets").EnumerateArray().Select(value => new TicketView(
            value.GetProperty("id").GetString()!, value.GetProperty("subject").GetString() ?? "", value.GetProperty("status").GetString() ?? "open")).ToArray();
    }
    /// <summary>
    /// attachmentJson defaults to empty, and that empty string is sent.
    /// </summary>
    public async Task CreateTicketAsync(AuthSession session, string subject, string category, string body, string attachmentJson = "")
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/tickets", new { subject, category, body, attachmentJson }, accessToken: session.AccessToken); }
    /// <summary>
    /// A null actor falls back to "user"; createdAt is required.
    /// </summary>
    public async Task<IReadOnlyList<TicketMessageView>> TicketMessagesAsync(AuthSession session, string ticketId)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/tickets/" + ticketId + "/messages", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("messages").EnumerateArray().Select(value => new TicketMessageView(
            value.GetProperty("id").GetString()!, value.GetProperty("actor").GetString() ?? "user",
            value.GetProperty("body").GetString() ?? "", value.GetProperty("createdAt").GetDateTimeOffset())).ToArray();
    }
    /// <summary>
    /// Replies always send empty attachment fields.
    /// </summary>
    public async Task ReplyTicketAsync(AuthSession session, string ticketId, string body)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/tickets/" + ticketId + "/messages", new { body, attachmentJson = "", attachmentImage = "" }, accessToken: session.AccessToken); }
    public async Task UpdateTicketStatusAsync(AuthSession session, string ticketId, string status)
    { using var response = await SendAsync(HttpMethod.Patch, "/v1/me/tickets/" + ticketId, new { status }, accessToken: session.AccessToken); }

    /// <summary>
    /// A null refund status falls back to "pending".
    /// </summary>
    public async Task<IReadOnlyList<RefundView>> RefundsAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/me/refund-requests", accessToken: session.AccessToken);
        return root.RootElement.GetProperty("refundRequests").EnumerateArray().Select(value => new RefundView(
            value.GetProperty("id").GetString()!, value.GetProperty("orderId").GetString()!,
            value.GetProperty("requestedFen").GetInt64(), value.GetProperty("status").GetString() ?? "pending")).ToArray();
    }
    /// <summary>
    /// amountFen is always sent as 0.
    /// </summary>
    public async Task RequestRefundAsync(AuthSession session, string orderId, string reason, string detail)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/refund-requests", new { orderId, reason, detail, amountFen = 0 }, accessToken: session.AccessToken); }

    /// <summary>
    /// Same challenge shape as registration, but authenticated.
    /// </summary>
    public async Task<(string Challenge, string? DevelopmentCode)> RequestEmailChangeAsync(AuthSession session, string email)
    {
        using var payload = await SendAsync(HttpMethod.Post, "/v1/me/email/change/challenges", new { email }, accessToken: session.AccessToken);
        var root = payload.RootElement;
        return (root.GetProperty("challengeId").GetString()!,
            root.TryGetProperty("developmentCode", out var code) ? code.GetString() : null);
    }

    public async Task VerifyEmailChangeAsync(AuthSession session, string challengeId, string code)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/email/change/verify", new { challengeId, code }, accessToken: session.AccessToken); }

    /// <summary>
    /// Makes two calls: one creates the export, one downloads it. The download path must start with
    /// the export route, so the second request cannot be sent to another route of the origin. The
    /// result is re-serialized as indented JSON.
    /// </summary>
    public async Task<string> ExportDataAsync(AuthSession session)
    {
        using var created = await SendAsync(HttpMethod.Post, "/v1/me/data-exports", new { }, accessToken: session.AccessToken);
        var path = created.RootElement.GetProperty("downloadUrl").GetString() ?? throw new InvalidOperationException("ExportUnavailable");
        if (!path.StartsWith("/v1/me/data-exports/", StringComparison.Ordinal)) throw new InvalidOperationException("ExportUnavailable");
        using var exported = await SendAsync(HttpMethod.Get, path, accessToken: session.AccessToken);
        return JsonSerializer.Serialize(exported.RootElement, new JsonSerializerOptions { WriteIndented = true });
    }

    public async Task RequestDeletionAsync(AuthSession session)
    { using var response = await SendAsync(HttpMethod.Post, "/v1/me/deletion-requests", new { }, accessToken: session.AccessToken); }

    /// <summary>
    /// Sends only the refresh token and no access token; the reply is disposed unread.
    /// </summary>
    public async Task LogoutAsync(AuthSession session)
    { (await SendAsync(HttpMethod.Post, "/v1/auth/logout", new { refreshToken = session.RefreshToken })).Dispose(); }

    /// <summary>
    /// The session is not used. Network, timeout, I/O and server-code failures are logged and
    /// become null; other exceptions propagate.
    /// </summary>
    public async Task<ReleaseView?> ReleaseAsync(AuthSession session)
    {
        try { return await UpdateAsync(); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            DiagnosticLog.Write("update.check", exception);
            return null;
        }
    }

    /// <summary>
    /// Asks for the release matching this build's channel, environment, build number and rollout
    /// bucket, then checks it with OnlineUpdater.VerifyAsync. The verified envelope's version,
    /// minimum version, notes and download URL replace the reply's, while manifest and signature
    /// are kept. A NotFound error code returns null.
    /// </summary>
    public async Task<ReleaseView?> UpdateAsync()
    {
        if (!configuration.AnyTLSOnly) return null;
        var environment = configuration.DevelopmentFeatures ? "sandbox" : "production";
        var channel = configuration.DevelopmentFeatures ? "beta" : "stable";
        var path = $"/v1/client/updates/windows?edition=anytls&environment={environment}&channel={channel}" +
            $"&architecture=x64&build={OnlineUpdater.BuildNumber}&bucket={OnlineUpdater.RolloutBucket}";
        try
        {
            using var root = await SendAsync(HttpMethod.Get, path);
            var value = root.RootElement;
            var initial = new ReleaseView(
                value.GetProperty("version").GetString() ?? "",
                value.GetProperty("minimumSupportedVersion").GetString() ?? "",
                value.GetProperty("notes").GetString() ?? "",
                value.GetProperty("downloadUrl").GetString() ?? "",
                value.GetProperty("manifest").GetString() ?? "",
                value.GetProperty("signature").GetString() ?? "");
            var envelope = await OnlineUpdater.VerifyAsync(initial, configuration.DevelopmentFeatures);
            return initial with { Version = envelope.Version, MinimumSupportedVersion = envelope.MinimumSupportedVersion, Notes = envelope.Notes, DownloadUrl = envelope.DownloadUrl };
        }
        catch (InvalidOperationException exception) when (exception.Message == "NotFound") { return null; }
    }

    /// <summary>
    /// Announcements are read only when the field is an array; a missing severity becomes "info",
    /// and active is null unless it is a boolean.
    /// </summary>
    public async Task<ClientStatusView> ClientStatusAsync(AuthSession session)
    {
        using var root = await SendAsync(HttpMethod.Get, "/v1/client/status", accessToken: session.AccessToken);
        var value = root.RootElement;
        var announcements = value.TryGetProperty("announcements", out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().Select(item => new AnnouncementView(
                item.GetProperty("id").GetString() ?? "", item.GetProperty("severity").GetString() ?? "info",
                item.GetProperty("title").GetString() ?? "", item.GetProperty("body").GetString() ?? "",
                item.TryGetProperty("endsAt", out var ends) && ends.ValueKind == JsonValueKind.String ? ends.GetDateTimeOffset() : null,
                item.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "" : "",
                item.TryGetProperty("startsAt", out var starts) && starts.ValueKind == JsonValueKind.String ? starts.GetDateTimeOffset() : null,
                item.TryGetProperty("active", out var active) && active.ValueKind is JsonValueKind.True or JsonValueKind.False ? active.GetBoolean() : null))
                .ToArray() : [];
        return new(value.GetProperty("status").GetString() ?? "unknown", value.GetProperty("updatedAt").GetDateTimeOffset(), announcements);
    }

    /// <summary>
    /// Main request path for BaseUri. It encrypts responses in AnyTLS builds, wraps transport
    /// failures and timeouts as ControlPlaneUnavailable, and serves a cached body on an unencrypted
    /// 304. It raises RiskChallengeRequiredException on a 428 risk challenge and
    /// InvalidOperationException with the error code on other failures. The caller owns the
    /// returned document.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body = null, string? accessToken = null, string? ifNoneMatch = null, string? notModifiedBody = null, Action<HttpResponseMessage>? inspectResponse = null, string? idempotencyKey = null, CancellationToken cancellationToken = default)
    {
        // Uses string concatenation rather than new Uri(base, path), so a base path survives: a
        // base ending "/api/" plus "/v1/x" gives ".../api/v1/x".
        using var request = new HttpRequestMessage(method, new Uri(BaseUri.AbsoluteUri.TrimEnd('/') + path));
        using var encryption = configuration.AnyTLSOnly ? new ResponseEncryption(request) : null;
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        // If-None-Match is sent only on unencrypted requests.
        if (encryption is null && !string.IsNullOrWhiteSpace(ifNoneMatch)) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        HttpResponseMessage response;
        // HttpClient reports its 10-second timeout as TaskCanceledException, so timeouts also
        // become ControlPlaneUnavailable.
        try { response = await http.SendAsync(request, cancellationToken); }
        catch (HttpRequestException exception) { throw new InvalidOperationException("ControlPlaneUnavailable", exception); }
        catch (TaskCanceledException exception) { throw new InvalidOperationException("ControlPlaneUnavailable", exception); }
        using (response)
        {
        // Unencrypted replies are inspected before the body is read; encrypted ones are inspected
        // only after decryption.
        if (encryption is null) inspectResponse?.Invoke(response);
        // A 304 returns the caller's cached body only when one was supplied; otherwise it falls
        // through and is treated as a failure status.
        if (encryption is null && response.StatusCode == HttpStatusCode.NotModified && !string.IsNullOrWhiteSpace(notModifiedBody))
            return JsonDocument.Parse(notModifiedBody);
        var text = await response.Content.ReadAsStringAsync();
        if (encryption is not null) { text = encryption.Decrypt(request, response, text); inspectResponse?.Invoke(response); }
        var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        if (!response.IsSuccessStatusCode)
        {
            var code = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : response.StatusCode == HttpStatusCode.Unauthorized ? "AuthRequired" : "ControlPlaneUnavailable";
            // Only a 428 whose code is RiskChallengeRequired and that has a challenge object
            // becomes the special exception; a missing id or url becomes an empty string.
            if (response.StatusCode == HttpStatusCode.PreconditionRequired && code == "RiskChallengeRequired" &&
                document.RootElement.TryGetProperty("challenge", out var challenge))
            {
                var required = new RiskChallengeRequiredException(challenge.GetProperty("id").GetString() ?? "", challenge.GetProperty("url").GetString() ?? "");
                document.Dispose();
                throw required;
            }
            document.Dispose();
            throw new InvalidOperationException(code);
        }
        return document;
        }
    }

    /// <summary>
    /// Accepts only when a certificate is present and the platform reported no errors; request and
    /// chain do not affect the outcome.
    /// </summary>
    private bool ValidateCertificate(HttpRequestMessage? request,
        X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
        => certificate is not null && errors == SslPolicyErrors.None;

    /// <summary>
    /// Returns only string entries starting with "sha256/"; a missing or non-array tlsPins yields
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadPins(JsonElement value)
    {
        if (!value.TryGetProperty("tlsPins", out var pins) || pins.ValueKind != JsonValueKind.Array) return [];
        return pins.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? "")
            .Where(item => item.StartsWith("sha256/", StringComparison.Ordinal)).ToArray();
    }

    /// <summary>
    /// First compares the SHA-256 of the whole DER certificate, as hex, with the probe's pin after
    /// removing colons and ignoring case. Failing that, it hashes the public key info and compares
    /// "sha256/" plus base64 against each TLS pin.
    /// </summary>
    private static bool NodePinMatches(X509Certificate certificate, NodeProbe probe)
    {
        using var anchored = new X509Certificate2(certificate);
        if (Convert.ToHexString(SHA256.HashData(anchored.RawData)).Equals(probe.CertificatePin.Replace(":", ""), StringComparison.OrdinalIgnoreCase)) return true;
        var spki = "sha256/" + Convert.ToBase64String(SHA256.HashData(ExportSubjectPublicKeyInfo(anchored)));
        return (probe.TlsPins ?? []).Any(pin => PinEquals(spki, pin));
    }
    /// <summary>
    /// Encodes both strings as ASCII bytes and compares them only when the lengths are equal, using
    /// a comparison whose time does not depend on where the bytes differ.
    /// </summary>
    private static bool PinEquals(string actual, string expected)
    {
        var a = Encoding.ASCII.GetBytes(actual);
        var b = Encoding.ASCII.GetBytes(expected);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
    /// <summary>
    /// Supports RSA and ECDSA keys only; any other key type throws, which fails the handshake that
    /// asked for the pin.
    /// </summary>
    private static byte[] ExportSubjectPublicKeyInfo(X509Certificate2 certificate)
    {
        using var rsa = certificate.GetRSAPublicKey();
        if (rsa is not null) return rsa.ExportSubjectPublicKeyInfo();
        using var ecdsa = certificate.GetECDsaPublicKey();
        if (ecdsa is not null) return ecdsa.ExportSubjectPublicKeyInfo();
        throw new CryptographicException("Unsupported control-plane certificate key");
    }

    /// <summary>
    /// allowed is required. A missing or null quota or remaining becomes null, a missing usedBytes
    /// becomes 0, and dates go through OptionalDate.
    /// </summary>
    private static EntitlementView ParseEntitlement(JsonElement value)
        => new(
            value.GetProperty("allowed").GetBoolean(),
            value.TryGetProperty("source", out var source) ? source.GetString() ?? "" : "",
            value.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "" : "",
            value.TryGetProperty("quotaBytes", out var quota) && quota.ValueKind != JsonValueKind.Null ? quota.GetInt64() : null,
            value.TryGetProperty("usedBytes", out var used) ? used.GetInt64() : 0,
            value.TryGetProperty("remainingBytes", out var remaining) && remaining.ValueKind != JsonValueKind.Null ? remaining.GetInt64() : null,
            OptionalDate(value, "expiresAt"),
            OptionalDate(value, "cycleEndsAt"));

    /// <summary>
    /// Accepts only parseable string dates after year 1, so a zero date such as
    /// "0001-01-01T00:00:00Z" becomes null.
    /// </summary>
    private static DateTimeOffset? OptionalDate(JsonElement value, string propertyName)
        => value.TryGetProperty(propertyName, out var date)
            && date.ValueKind == JsonValueKind.String
            && date.TryGetDateTimeOffset(out var instant)
            && instant.Year > 1 ? instant : null;
}
