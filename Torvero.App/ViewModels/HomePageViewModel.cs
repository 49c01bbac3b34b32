/*
 * Holds the home page's connection texts and flags as bindable properties. Each setter goes
 * through ObservableViewModel.Set, so PropertyChanged fires only when the value actually changes.
 */
using Torvero.App.Services;

namespace Torvero.App.ViewModels;

public sealed class HomePageViewModel : ObservableViewModel
{
    /// <summary>
    /// Initial values are what the page shows before any connection data arrives. The texts come
    /// from LocalizedText keys, while the dash placeholders are literal.
    /// </summary>
    private string state = LocalizedText.Get("StateIdle");
    private string nodeName = LocalizedText.Get("Smart");
    private string nodeSummary = LocalizedText.Get("CheckingNodes");
    /// <summary>
    /// The literal "— ms" matches what MainWindow writes when a latency probe returns nothing.
    /// </summary>
    private string nodeLatency = "— ms";
    private string nodeSelectionLabel = LocalizedText.Get("Smart");
    private string nodeLoad = "—";
    private int nodeLoadPercent;
    private bool hasNode;
    private string connectionHint = LocalizedText.Get("ConnectionIdleHint");
    private string connectAction = LocalizedText.Get("Connect");
    /// <summary>
    /// The placeholder uses the same hours:minutes:seconds shape that the connection monitor
    /// writes, where hours do not wrap at 24.
    /// </summary>
    private string duration = "00:00:00";
    private string upload = "0 B";
    private string download = "0 B";
    private string securitySummary = LocalizedText.Get("SecuritySummary");
    /// <summary>
    /// Speed starts as zero rates, but after connecting it shows "—" until two traffic samples
    /// allow a rate to be computed.
    /// </summary>
    private string speed = "↑ 0 B/s · ↓ 0 B/s";
    private string quality = "— ms";
    private string packetLoss = "0%";
    private bool isConnected;
    private bool hasConnectionDetail;
    /// <summary>
    /// UploadRate and DownloadRate hold only the formatted rate text; the monitor builds Speed from
    /// both with arrows.
    /// </summary>
    private string uploadRate = "—";
    private string downloadRate = "—";
    private bool canConnect;

    /// <summary>
    /// Assigning an equal string raises no notification, so rewriting the same text on each tick
    /// does not refresh bindings.
    /// </summary>
    public string State { get => state; set => Set(ref state, value); }
    public string NodeName { get => nodeName; set => Set(ref nodeName, value); }
    public string NodeSummary { get => nodeSummary; set => Set(ref nodeSummary, value); }
    public string NodeLatency { get => nodeLatency; set => Set(ref nodeLatency, value); }
    public string NodeSelectionLabel { get => nodeSelectionLabel; set => Set(ref nodeSelectionLabel, value); }
    public string NodeLoad { get => nodeLoad; set => Set(ref nodeLoad, value); }
    public int NodeLoadPercent { get => nodeLoadPercent; set => Set(ref nodeLoadPercent, value); }
    public bool HasNode { get => hasNode; set => Set(ref hasNode, value); }
    public string ConnectionHint { get => connectionHint; set => Set(ref connectionHint, value); }
    public string ConnectAction { get => connectAction; set => Set(ref connectAction, value); }
    public string Duration { get => duration; set => Set(ref duration, value); }
    public string Upload { get => upload; set => Set(ref upload, value); }
    public string Download { get => download; set => Set(ref download, value); }
    public string SecuritySummary { get => securitySummary; set => Set(ref securitySummary, value); }
    public string Speed { get => speed; set => Set(ref speed, value); }
    public string Quality { get => quality; set => Set(ref quality, value); }
    public string PacketLoss { get => packetLoss; set => Set(ref packetLoss, value); }
    public bool IsConnected { get => isConnected; set => Set(ref isConnected, value); }
    public bool HasConnectionDetail { get => hasConnectionDetail; set => Set(ref hasConnectionDetail, value); }
    public string UploadRate { get => uploadRate; set => Set(ref uploadRate, value); }
    public string DownloadRate { get => downloadRate; set => Set(ref downloadRate, value); }
    public bool CanConnect { get => canConnect; set => Set(ref canConnect, value); }
}
