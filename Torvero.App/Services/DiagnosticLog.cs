using System.Diagnostics;
using System.Text.Json;

namespace Torvero.App.Services;

/// <summary>
/// The client's recent events for the diagnostics report. Write never throws and may be called
/// from any thread, TLS callbacks and catch blocks included. Only the event name, the exception
/// type and its message (the app's messages are codes such as "ControlPlaneUnavailable") are
/// kept, cut to 300 characters, and only the last 200 events.
/// </summary>
public static class DiagnosticLog
{
    public sealed record Entry(DateTimeOffset At, string Event, string? Error);

    /// <summary>The event source the service's host writes to the Windows Application log.</summary>
    internal const string ServiceEventSource = "Torvero.AnyTLS.Service";
    private const int Capacity = 200;
    private static readonly Queue<Entry> Recent = new();

    public static void Write(string eventName, Exception? error = null)
    {
        try
        {
            var entry = new Entry(DateTimeOffset.UtcNow, Cut(eventName), error is null ? null : Cut(error.GetType().Name + ": " + error.Message));
            lock (Recent)
            {
                if (Recent.Count == Capacity) Recent.Dequeue();
                Recent.Enqueue(entry);
            }
            Debug.WriteLine($"{entry.At:O} {entry.Event} {entry.Error}");
        }
        catch
        {
            // A diagnostics write must never turn into a failure of the caller.
        }
    }

    /// <summary>Oldest first, as a copy the caller may serialize while others write.</summary>
    public static IReadOnlyList<Entry> ReadRecent()
    {
        lock (Recent) return Recent.ToArray();
    }

    /// <summary>
    /// The service's last 50 warnings and errors from the Windows Application log (the service's
    /// own files are readable only by SYSTEM and administrators), oldest first, as a JSON array.
    /// Off Windows, or when the log cannot be read, the array is empty or holds one
    /// "service-events.unavailable" entry.
    /// </summary>
    public static Task<JsonElement> ReadServiceRecentAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var events = new List<Entry>();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var log = new EventLog("Application");
                var entries = log.Entries;
                // Only the newest 5000 records are scanned, so a busy log cannot stall the export.
                for (var index = entries.Count - 1; index >= Math.Max(0, entries.Count - 5000) && events.Count < 50; index--)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var record = entries[index];
                    if (record.Source == ServiceEventSource)
                        events.Add(new(new DateTimeOffset(record.TimeGenerated), record.EntryType.ToString(), Cut(record.Message)));
                }
                events.Reverse();
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            events.Add(new(DateTimeOffset.UtcNow, "service-events.unavailable", error.GetType().Name));
        }
        return JsonSerializer.SerializeToElement(events);
    }, cancellationToken);

    private static string Cut(string value) => value.Length <= 300 ? value : value[..300];
}
