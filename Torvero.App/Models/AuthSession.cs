namespace Torvero.App.Models;

/// <summary>
/// A signed-in session as the control plane issues it and SessionStore keeps it (JSON with the
/// property names). RefreshRetryKey is null on a fresh session; a refresh that may have reached
/// the server sets it, so the retry after a crash sends the same Idempotency-Key.
/// </summary>
public sealed record AuthSession(
    string AccessToken,
    DateTimeOffset AccessExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt,
    string UserId,
    string DeviceId,
    string Email,
    string ReferralCode)
{
    public string? RefreshRetryKey { get; init; }
}
