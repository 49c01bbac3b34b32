namespace Torvero.App.Services;

/// <summary>
/// Traffic totals of the running core as the tunnel service reads them, e.g. (1200, 56000) bytes;
/// null while the service reports none.
/// </summary>
public sealed class XrayStatsReader
{
    private readonly TunnelServiceClient service = new();

    public async Task<(long Upload, long Download)?> ReadAsync(CancellationToken token = default)
        => await service.StatusAsync(token) is { UploadBytes: { } upload, DownloadBytes: { } download }
            ? (upload, download)
            : null;
}
