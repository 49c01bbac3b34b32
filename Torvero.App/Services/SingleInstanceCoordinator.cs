/*
 * Lets one process per Windows user own a named mutex, and lets later launches hand it an
 * activation string over a per-user named pipe. The constructor becomes primary only if it created
 * the mutex, and the primary then starts a background listening loop. A non-primary instance uses
 * Forward to pass its activation along. Each line received is raised through Activated.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace Torvero.App.Services;

public sealed class SingleInstanceCoordinator : IDisposable
{
    private readonly string pipeName;
    private readonly Mutex mutex;
    private readonly CancellationTokenSource cancellation = new();
    public bool IsPrimary { get; }
    public event Action<string>? Activated;

    public SingleInstanceCoordinator()
    {
        // The user's SID with dashes replaced is used, or the user name when there is no SID, so
        // different users on one machine never share a mutex or pipe.
        var user = WindowsIdentity.GetCurrent().User?.Value?.Replace('-', '_')
            ?? Environment.UserName;
        pipeName = $"Torvero.AnyTLS.App.Activation.{user}";
        mutex = new Mutex(true, $"Local\\Torvero.AnyTLS.App.SingleInstance.{user}", out var created);
        IsPrimary = created;
        // The listening task runs without being awaited.
        if (IsPrimary) ListenAsync(cancellation.Token);
    }

    public bool Forward(string? activation)
    {
        if (IsPrimary || string.IsNullOrWhiteSpace(activation)) return false;
        // Up to ten tries of a 300 ms connect and a 100 ms pause, about four seconds in all. This
        // covers gaps while the primary recreates its pipe.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                client.Connect(300);
                using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                writer.WriteLine(activation);
                return true;
            }
            catch (TimeoutException) { Thread.Sleep(100); }
            catch (IOException) { Thread.Sleep(100); }
        }
        return false;
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A single-instance pipe limited to the current user is recreated after each
                // message, so only one sender is served at a time.
                using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(token);
                using var reader = new StreamReader(pipe, new UTF8Encoding(false));
                var activation = await reader.ReadLineAsync(token);
                // Handlers run on whichever thread the loop resumes on.
                if (!string.IsNullOrWhiteSpace(activation)) Activated?.Invoke(activation);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// The mutex is owned by the thread that created it, so for a primary, Dispose must run on that
    /// thread for ReleaseMutex to succeed.
    /// </summary>
    public void Dispose()
    {
        cancellation.Cancel();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
        cancellation.Dispose();
    }
}
