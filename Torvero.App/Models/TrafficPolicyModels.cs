/*
 * Immutable records for a traffic restriction and for whether a telemetry disclosure has been
 * acknowledged.
 */
namespace Torvero.App.Models;

public sealed record RestrictionView(bool PromotionEligible, string PromotionReason, string TrafficState, int RateLimitKbps, string ReasonCode, DateTimeOffset? ExpiresAt, string AppealAction);
public sealed record TrafficTelemetryDisclosure(int Version, bool Acknowledged, string PrivacyUrl, int RetentionDays);
