/*
 * Records that the window and the account page bind to. NodeView takes its catalog fields once,
 * through the constructor or init setters. Its four mutable values (latency, probing, chosen,
 * active connection) raise PropertyChanged only when they actually change, so a bound view
 * refreshes just that value. Its label properties recompute display text from the stored fields,
 * through LocalizedText, on every read. DeviceView and SessionView each turn their fields into a
 * one-line label.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Torvero.App.Services;

namespace Torvero.App.Models;

/// <summary>
/// A node as the window shows it. The prober writes `LatencyMs` / `IsProbing` back on its own, so
/// the node raises `INotifyPropertyChanged` and the view refreshes only that part, instead of
/// everything sitting in one large non-observable collection.
/// </summary>
public sealed record NodeView : INotifyPropertyChanged
{
    /// <summary>
    /// Takes the same twelve values, in the same order, that Deconstruct returns. When omitted,
    /// Protocols and Endpoints default to null and RecommendedProtocol defaults to "trojan".
    /// </summary>
    public NodeView(
        string Id,
        string DisplayName,
        string RegionCode,
        string City,
        string Status,
        int LoadPercent,
        bool SupportsIPv6,
        bool Recommended,
        NodeProbe Probe,
        IReadOnlyList<string>? Protocols = null,
        string RecommendedProtocol = "trojan",
        IReadOnlyList<ProtocolEndpoint>? Endpoints = null)
    {
        this.Id = Id;
        this.DisplayName = DisplayName;
        this.RegionCode = RegionCode;
        this.City = City;
        this.Status = Status;
        this.LoadPercent = LoadPercent;
        this.SupportsIPv6 = SupportsIPv6;
        this.Recommended = Recommended;
        this.Probe = Probe;
        this.Protocols = Protocols;
        this.RecommendedProtocol = RecommendedProtocol;
        this.Endpoints = Endpoints;
    }

    public string Id { get; init; }
    public string DisplayName { get; init; }
    public string RegionCode { get; init; }
    public string City { get; init; }
    public string Status { get; init; }
    public int LoadPercent { get; init; }
    public bool SupportsIPv6 { get; init; }
    public bool Recommended { get; init; }

    /// <summary>
    /// The node's probe settings.
    /// </summary>
    public NodeProbe Probe { get; init; }

    /// <summary>
    /// The protocol ids the node supports; may be null.
    /// </summary>
    public IReadOnlyList<string>? Protocols { get; init; }
    /// <summary>The protocol to start with.</summary>
    public string RecommendedProtocol { get; init; }
    /// <summary>The client endpoints the user can connect to.</summary>
    public IReadOnlyList<ProtocolEndpoint>? Endpoints { get; init; }
    /// <summary>
    /// Neither the constructor nor Deconstruct carries CatalogRevision, so it is set only by an
    /// object initializer or a `with` expression. It is also left out of JSON.
    /// </summary>
    [JsonIgnore]
    public long CatalogRevision { get; init; }

    /// <summary>
    /// LatencyMs has no JsonIgnore, so unlike the other three state values it is serialized. Record
    /// equality and `with` copies include these backing fields and the event field.
    /// </summary>
    private long? latencyMs;
    public long? LatencyMs
    {
        get => latencyMs;
        set
        {
            // Skips the event when the value is unchanged. For example, writing 42 twice in a row
            // raises PropertyChanged once.
            if (latencyMs == value) return;
            latencyMs = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatencyMs)));
        }
    }

    private bool isProbing;
    [JsonIgnore]
    public bool IsProbing
    {
        get => isProbing;
        // The internal setter means only code in this assembly can change the probing state. Views
        // can read it but not write it.
        internal set
        {
            if (isProbing == value) return;
            isProbing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsProbing)));
        }
    }

    private bool isChosen;

    [JsonIgnore]
    public bool IsChosen
    {
        get => isChosen;
        internal set
        {
            if (isChosen == value) return;
            isChosen = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChosen)));
        }
    }

    private bool isActiveConnection;

    [JsonIgnore]
    public bool IsActiveConnection
    {
        get => isActiveConnection;
        internal set
        {
            if (isActiveConnection == value) return;
            isActiveConnection = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActiveConnection)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares the status exactly and case-sensitively, so "Online" or any other value counts as
    /// unavailable.
    /// </summary>
    public bool Available => Status == "online";
    /// <summary>
    /// Ids containing '~' always keep DisplayName. Otherwise HK, SG and JP map to localized names.
    /// Any other code, for example "US", falls back to DisplayName.
    /// </summary>
    public string FriendlyName => Id.Contains('~') ? DisplayName : RegionCode switch
    {
        "HK" => LocalizedText.Get("NodeHongKong"),
        "SG" => LocalizedText.Get("NodeSingapore"),
        "JP" => LocalizedText.Get("NodeJapan"),
        _ => DisplayName,
    };
    // Monogram is the database's ISO-style country code; never translate it into a locale-specific city/country fallback.
    public string RegionMonogram => RegionCode.ToUpperInvariant();
    /// <summary>
    /// Each of two uppercase ASCII letters becomes a regional indicator symbol at 0x1F1E6 plus its
    /// offset from 'A'. For example, 'J' gives U+1F1EF and 'P' gives U+1F1F5, and the pair renders
    /// as a flag. Lowercase input such as "jp" also works because RegionMonogram is already
    /// upper-cased. Any other length or character yields the globe.
    /// </summary>
    public string RegionFlag => RegionMonogram is { Length: 2 } code && code.All(char.IsAsciiLetterUpper)
        ? string.Concat(code.Select(letter => char.ConvertFromUtf32(0x1F1E6 + letter - 'A')))
        : "🌐";
    public string AvailabilityLabel => Available ? LocalizedText.Get("Available") : LocalizedText.Get("Unavailable");
    public string LoadLabel => $"{LoadPercent}%";
    public string CapabilityLabel => SupportsIPv6 ? "IPv6" : "IPv4";
    /// <summary>
    /// Passes the raw LoadPercent number rather than LoadLabel, so the "%" sign comes from the
    /// localized format, if anywhere.
    /// </summary>
    public string Label => LocalizedText.Get("NodeListFormat", FriendlyName, AvailabilityLabel, LoadPercent);

    public void Deconstruct(
        out string Id,
        out string DisplayName,
        out string RegionCode,
        out string City,
        out string Status,
        out int LoadPercent,
        out bool SupportsIPv6,
        out bool Recommended,
        out NodeProbe Probe,
        out IReadOnlyList<string>? Protocols,
        out string RecommendedProtocol,
        out IReadOnlyList<ProtocolEndpoint>? Endpoints)
    {
        Id = this.Id;
        DisplayName = this.DisplayName;
        RegionCode = this.RegionCode;
        City = this.City;
        Status = this.Status;
        LoadPercent = this.LoadPercent;
        SupportsIPv6 = this.SupportsIPv6;
        Recommended = this.Recommended;
        Probe = this.Probe;
        Protocols = this.Protocols;
        RecommendedProtocol = this.RecommendedProtocol;
        Endpoints = this.Endpoints;
    }
}

/// <summary>A device of the account, as the account page lists it.</summary>
public sealed record DeviceView(string Id, string Name, string Platform, bool Current, DateTimeOffset? CreatedAt = null)
{
    /// <summary>
    /// Builds "Name · Platform", then appends the localized this-device text when Current is true.
    /// It appends CreatedAt as yyyy-MM-dd in its own offset only when that value is present.
    /// </summary>
    public string Label => $"{Name} · {Platform}{(Current ? " · " + LocalizedText.Get("ThisDevice") : "")}{(CreatedAt is null ? "" : $" · {CreatedAt:yyyy-MM-dd}")}";
}

/// <summary>A signed-in session of the account, as the account page lists it.</summary>
public sealed record SessionView(string Id, string DeviceName, string Platform, bool Current, DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// ExpiresAt does not appear in the label. Only the device name, the platform and the
    /// current-session marker are shown.
    /// </summary>
    public string Label => DeviceName + " · " + Platform + (Current ? " · " + LocalizedText.Get("ThisDevice") : "");
}
