/*
 * Immutable records for a client status and its announcements; optional announcement fields
 * default to empty or null.
 */
namespace Torvero.App.Models;

public sealed record AnnouncementView(string Id, string Severity, string Title, string Body, DateTimeOffset? EndsAt, string Kind = "", DateTimeOffset? StartsAt = null, bool? Active = null);
public sealed record ClientStatusView(string Status, DateTimeOffset UpdatedAt, IReadOnlyList<AnnouncementView> Announcements);
