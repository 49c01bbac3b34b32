using System.ComponentModel;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torvero.Service;

/// <summary>
/// Answers PipeRequest lines on the pipe with one PipeResponse line per connection. Connections are
/// served side by side, so a status poll is answered while a connect runs, but every runtime or
/// filter change holds one gate: a disconnect sent during a connect waits for it to finish.
/// </summary>
internal sealed class TunnelPipeServer : BackgroundService
{
    /// <summary>
    /// The envelope may hold 8 Mi characters and is escaped again inside the request, so a request
    /// line may take up to 32 MiB.
    /// </summary>
    private const int MaximumRequestBytes = 32 * 1024 * 1024;
    private readonly string pipeName;
    private readonly PrivilegedTunnelRuntime runtime;
    private readonly WfpFilterManager filters;
    private readonly TunnelSessionStore store;
    private readonly ILogger<TunnelPipeServer> _logger;
    private readonly SemaphoreSlim gate = new(1, 1);
    private TunnelSession? session;
    private string? routingSessionToken;

    public TunnelPipeServer(
        string pipeName,
        PrivilegedTunnelRuntime runtime,
        WfpFilterManager filters,
        TunnelSessionStore store,
        ILogger<TunnelPipeServer> logger)
    {
        this.pipeName = pipeName;
        this.runtime = runtime;
        this.filters = filters;
        this.store = store;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Locked(Recover, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                await pipe.DisposeAsync();
                continue;
            }
            // Served off the loop, so the next instance listens while a long command runs.
            _ = Task.Run(() => ServeAsync(pipe, stoppingToken), CancellationToken.None);
        }
    }

    /// <summary>
    /// The cores do not outlive the service: a running session is stopped and its routes removed,
    /// while the record keeps the armed block for the next start.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        await Locked(() =>
        {
            if (session is { CorePid: not null } running)
            {
                Attempt("stop the session", () => StopSession(running.Endpoints));
                Persist();
            }
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// On Windows the service runs as LocalSystem and the client as the signed-in user, so SYSTEM
    /// and Administrators get full control and every authenticated user may read and write (but not
    /// add instances). Elsewhere the pipe is a Unix socket with the file's own permissions.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                var response = await HandleAsync(await ReadRequestAsync(pipe, cancellationToken), cancellationToken);
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response) + "\n"), cancellationToken);
                await pipe.FlushAsync(cancellationToken);
                if (OperatingSystem.IsWindows())
                {
                    pipe.WaitForPipeDrain();
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                _logger.LogDebug("A pipe client left before its reply ({ErrorType})", exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Reads up to the first newline, or to the end when the client sends none. Null when nothing
    /// came or the line is longer than MaximumRequestBytes.
    /// </summary>
    private static async Task<string?> ReadRequestAsync(Stream pipe, CancellationToken cancellationToken)
    {
        using var line = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            var read = await pipe.ReadAsync(chunk, cancellationToken);
            if (read == 0)
            {
                break;
            }
            var end = Array.IndexOf(chunk, (byte)'\n', 0, read);
            line.Write(chunk, 0, end < 0 ? read : end);
            if (line.Length > MaximumRequestBytes)
            {
                return null;
            }
            if (end >= 0)
            {
                break;
            }
        }
        return line.Length == 0 ? null : Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
    }

    /// <summary>
    /// A request that is not JSON answers InvalidRequest, another contract version UpdateRequired and
    /// an unknown command UnsupportedCommand. A failure answers ok:false with the current status and
    /// its code (see Code), for example {"ok":false,"state":"disconnected","code":"UnsupportedProtocol",…}.
    /// </summary>
    internal async Task<PipeResponse> HandleAsync(string? line, CancellationToken cancellationToken)
    {
        PipeRequest? request;
        try
        {
            request = line is null ? null : JsonSerializer.Deserialize<PipeRequest>(line);
        }
        catch (JsonException)
        {
            request = null;
        }
        if (request?.Command is null)
        {
            return new PipeResponse(false, State(), "InvalidRequest");
        }
        if (request.Version != PipeProtocol.Version)
        {
            return new PipeResponse(false, State(), "UpdateRequired");
        }
        try
        {
            return request.Command switch
            {
                "status" => await StatusAsync(cancellationToken),
                "connect" => await Locked(() => Connect(request), cancellationToken),
                "disconnect" => await Locked(Disconnect, cancellationToken),
                "arm" => await Locked(Arm, cancellationToken),
                "routingMode" => await Locked(() => ChangeRoutingMode(request), cancellationToken),
                "latency" => await Locked(() => Latency(request.Start), cancellationToken),
                _ => new PipeResponse(false, State(), "UnsupportedCommand")
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            var code = Code(exception, request.Command == "routingMode" ? "RoutingModeUnavailable" : "ServiceFailure");
            if (code is "ServiceFailure" or "CoreStartFailed" or "WfpUnavailable")
            {
                _logger.LogWarning(exception, "Pipe command {Command} failed with {Code}", request.Command, code);
            }
            else
            {
                _logger.LogInformation("Pipe command {Command} was refused with {Code}", request.Command, code);
            }
            return Reply(State(), runtime.IsRunning) with
            {
                Ok = false, Code = code, NativeCode = (exception as PipeFailure)?.NativeCode
            };
        }
    }

    /// <summary>
    /// connected while the cores run, else blocked while the fail-closed block is armed, else
    /// disconnected.
    /// </summary>
    private string State() => runtime.IsRunning ? "connected" : filters.IsArmed ? "blocked" : "disconnected";

    /// <summary>
    /// Reads without the gate, so it answers during a long connect. Traffic totals are left out when
    /// the controller does not answer; startedAt, proxyPort and the routing token only while running.
    /// </summary>
    private async Task<PipeResponse> StatusAsync(CancellationToken cancellationToken)
    {
        var running = runtime.IsRunning;
        (long Upload, long Download)? traffic = null;
        if (running)
        {
            try
            {
                traffic = await runtime.ReadTrafficAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogDebug("Traffic totals were unavailable ({ErrorType})", exception.GetType().Name);
            }
        }
        return Reply(State(), running) with { UploadBytes = traffic?.Upload, DownloadBytes = traffic?.Download };
    }

    private PipeResponse Reply(string state, bool running) => new(
        true,
        state,
        CorePid: runtime.ProcessId,
        StartedAt: running ? session?.StartedAt : null,
        ConnectionMode: runtime.ConnectionMode,
        ProxyPort: running ? runtime.ProxyPort : null,
        RoutingMode: runtime.RoutingMode,
        RoutingSessionToken: running ? routingSessionToken : null);

    /// <summary>
    /// While armed, mihomo is first let through the block to the recovery node. A refused envelope
    /// leaves the running session as it was. A start that failed after the previous session was
    /// stopped removes the routes of both. Once running, the blocked applications are applied, the
    /// block and recovery permits are removed, the session is recorded and gets a new routing token.
    /// </summary>
    private PipeResponse Connect(PipeRequest request)
    {
        var endpoints = request.Endpoints ?? [];
        var applications = request.BlockedApplications ?? [];
        var wasRunning = runtime.IsRunning;
        if (filters.IsArmed)
        {
            Filter(() => filters.SetRecoveryAccess(request.RecoveryAddress, request.RecoveryPort));
        }
        try
        {
            runtime.Start(request.Config ?? "", endpoints);
        }
        catch (Exception exception)
        {
            var code = StartFailureCode(exception);
            if (code == "CoreStartFailed" || wasRunning && !runtime.IsRunning)
            {
                Attempt("remove the routes of a failed start",
                    () => StopSession((session?.Endpoints ?? []).Union(endpoints).ToArray()));
                Persist();
            }
            throw new PipeFailure(code, exception);
        }
        session = new TunnelSession(runtime.ProcessId, DateTimeOffset.UtcNow, endpoints, filters.IsArmed,
            session?.BlockedApplications ?? []);
        try
        {
            Filter(() =>
            {
                filters.ApplyBlockedApplications(applications);
                session = session with { BlockedApplications = applications };
                // The block stops the tunnel's own traffic too, so it ends once the tunnel runs.
                if (filters.IsArmed)
                {
                    filters.Reconcile(false);
                    filters.ClearRecoveryAccess();
                }
                session = session with { Armed = false };
            });
        }
        catch
        {
            // The tunnel does not run without the application blocks the user chose.
            Attempt("stop a session whose filters failed", () => StopSession(endpoints));
            Persist();
            throw;
        }
        routingSessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Persist();
        return Reply("connected", true);
    }

    /// <summary>
    /// Stops the cores and removes the recorded routes, then the application blocks, the recovery
    /// permits and the block. A route that cannot be removed answers ok:false and keeps the block,
    /// so nothing leaks past a half-restored network.
    /// </summary>
    private PipeResponse Disconnect()
    {
        try
        {
            if (session is null)
            {
                runtime.Stop();
            }
            else
            {
                StopSession(session.Endpoints);
            }
            Filter(() =>
            {
                filters.ApplyBlockedApplications([]);
                filters.ClearRecoveryAccess();
                filters.Disarm();
            });
            session = null;
        }
        finally
        {
            Persist();
        }
        return Reply(State(), false);
    }

    /// <summary>
    /// Blocks every non-loopback connection except the installed client's, and records it so a
    /// restarted service arms again.
    /// </summary>
    private PipeResponse Arm()
    {
        Filter(() =>
        {
            filters.Arm();
            filters.SetRecoveryAccess();
        });
        session = (session ?? TunnelSession.None) with { Armed = true };
        Persist();
        return Reply(State(), runtime.IsRunning);
    }

    /// <summary>
    /// Only a request carrying the routing token of the running session switches, so a change meant
    /// for an earlier session never reaches a later one.
    /// </summary>
    private PipeResponse ChangeRoutingMode(PipeRequest request)
    {
        if (routingSessionToken is null || request.RoutingSessionToken is null ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(routingSessionToken),
                Encoding.UTF8.GetBytes(request.RoutingSessionToken)))
        {
            throw new PipeFailure("RoutingModeUnavailable");
        }
        runtime.ChangeRoutingMode(request.PreviousMode ?? "", request.Mode ?? "");
        return Reply(State(), true);
    }

    /// <summary>
    /// Poll-style like ActiveLatency: code LatencyPending while the measurement runs, then latencyMs
    /// once (null when it failed or nothing runs).
    /// </summary>
    private PipeResponse Latency(bool start)
    {
        var (testing, result) = runtime.ActiveLatency(start);
        return Reply(State(), runtime.IsRunning) with
        {
            Code = testing ? "LatencyPending" : null, LatencyMs = result
        };
    }

    /// <summary>
    /// After a restart the cores of the previous run may still be alive, its routes still in place
    /// and its persistent filters still loaded while the manager's memory is empty. The recorded core
    /// is stopped and the recorded routes removed; the block is armed again when the record says
    /// armed; the blocked applications are learned again, and removed unless armed.
    /// </summary>
    private bool Recover()
    {
        TunnelSession? record = null;
        Attempt("read the session record", () => record = store.Load());
        if (record is null)
        {
            return false;
        }
        session = record with { CorePid = null, StartedAt = null };
        Attempt("stop the previous core", () => runtime.StopPersisted(record.CorePid));
        Attempt("remove the previous routes", () =>
        {
            runtime.CleanupRoutes(record.Endpoints);
            session = session with { Endpoints = [] };
        });
        Attempt("restore the filters", () =>
        {
            filters.Reconcile(record.Armed);
            filters.ApplyBlockedApplications(record.BlockedApplications);
            if (record.Armed)
            {
                filters.SetRecoveryAccess();
                return;
            }
            filters.ClearRecoveryAccess();
            filters.ApplyBlockedApplications([]);
            session = session with { BlockedApplications = [] };
        });
        Persist();
        return true;
    }

    /// <summary>
    /// The record lists the endpoints until CleanupRoutes succeeds, so a later disconnect or restart
    /// retries them.
    /// </summary>
    private void StopSession(IReadOnlyList<string> endpoints)
    {
        runtime.Stop();
        routingSessionToken = null;
        session = (session ?? TunnelSession.None) with { CorePid = null, StartedAt = null, Endpoints = endpoints };
        runtime.CleanupRoutes(endpoints);
        session = session with { Endpoints = [] };
    }

    /// <summary>
    /// An empty record is deleted. A record that cannot be written is logged, not answered: the
    /// session itself runs.
    /// </summary>
    private void Persist() => Attempt("write the session record", () =>
    {
        if (session is null || session.IsEmpty)
        {
            session = null;
            store.Delete();
        }
        else
        {
            store.Save(session);
        }
    });

    private void Attempt(string action, Action step)
    {
        try
        {
            step();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not {Action}", action);
        }
    }

    private async Task<T> Locked<T>(Func<T> command, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            return command();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A filter engine that cannot be loaded or refuses a call answers WfpUnavailable with the
    /// native code where there is one, for example off Windows, where fwpuclnt.dll is missing.
    /// </summary>
    private static void Filter(Action step)
    {
        try
        {
            step();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or Win32Exception)
        {
            throw new PipeFailure("WfpUnavailable", exception, (exception as Win32Exception)?.NativeErrorCode);
        }
    }

    /// <summary>
    /// A message that is itself a code passes through, for example
    /// InvalidOperationException("RoutingRollbackFailed"); the endpoint sentence is
    /// InvalidNodeAddress; anything else takes the command's fallback.
    /// </summary>
    private static string Code(Exception exception, string fallback) => exception switch
    {
        PipeFailure failure => failure.Message,
        InvalidDataException or InvalidOperationException when IsCode(exception.Message) => exception.Message,
        InvalidDataException { Message: "Tunnel endpoints must be IPv4 addresses" } => "InvalidNodeAddress",
        _ => fallback
    };

    /// <summary>
    /// Start checks the whole envelope before it stops anything. Its refusals keep their code (see
    /// Code); malformed JSON, a missing member or a value of the wrong kind is InvalidProfileData.
    /// Anything else failed after the previous session was stopped and is CoreStartFailed, for
    /// example a route script that could not run.
    /// </summary>
    private static string StartFailureCode(Exception exception) => Code(exception, exception switch
    {
        InvalidDataException or JsonException or KeyNotFoundException or FormatException or IndexOutOfRangeException =>
            "InvalidProfileData",
        InvalidOperationException { Source: "System.Text.Json" } => "InvalidProfileData",
        _ => "CoreStartFailed"
    });

    /// <summary>
    /// Codes are single words such as CoreNotRunning; sentences such as "Found invalid data while
    /// decoding." are not.
    /// </summary>
    private static bool IsCode(string message) =>
        message.Length is > 0 and <= 64 && char.IsAsciiLetterUpper(message[0]) && message.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// A failure whose client code is already decided, with the native error where there is one.
    /// </summary>
    private sealed class PipeFailure(string code, Exception? inner = null, int? nativeCode = null)
        : Exception(code, inner)
    {
        public int? NativeCode { get; } = nativeCode;
    }
}
