/*
 * Holds the window's shared state as fields: readonly service references, busy flags, cached
 * account and checkout views, counters and due times. It also holds the Windows sign-in Run key
 * location and two private enums that steer sign-in.
 */
using System.Net;
using System.Windows.Media.Animation;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
    /// <summary>
    /// This is the per-user Windows Run key, whose values name programs that Windows starts at
    /// sign-in.
    /// </summary>
    private const string LoginStartupPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// This is the value name under that key, so adding or removing this one value switches start
    /// at sign-in on or off.
    /// </summary>
    private const string LoginStartupName = "Torvero.AnyTLS.App";

    /// <summary>
    /// Being readonly, each service field here can be assigned only in its declaration or a
    /// constructor, so the instances last as long as the window.
    /// </summary>
    private readonly CredentialStore credentials;
    private readonly SessionStore sessions;
    private readonly ControlPlaneClient controlPlane;
    private readonly ConfigRenderer renderer;
    private readonly XrayStatsReader statsReader;
    private readonly TunnelServiceClient tunnelService;
    private readonly RoutingSettingsStore routingSettings;
    /// <summary>
    /// The state machine is the only readonly field set at its declaration, so it exists before any
    /// constructor code runs.
    /// </summary>
    private readonly ConnectionStateMachine state = new();

    private TunnelProfile? profile;
    private AuthSession? authSession;
    private string? accountNumber;
    private string? publicIp;
    private bool checkingUpdates;
    private string? announcedUpdateVersion;
    /// <summary>
    /// This starts at zero, its default.
    /// </summary>
    private long nextAutomaticUpdateCheck;
    /// <summary>
    /// Login is set explicitly here, though it is also AuthFlow's first member and so its default
    /// value.
    /// </summary>
    private AuthFlow currentAuthFlow = AuthFlow.Login;
    private string? authErrorCode;
    private CancellationTokenSource? qrCapture;
    private AccountQrCode? scannedAccount;
    private EntitlementView? entitlement;
    private RestrictionView? restriction;
    private SubscriptionView? subscription;
    private string? pendingReferralCode;
    private ReferralView? referral;
    private TrafficTelemetryDisclosure? pendingTelemetryDisclosure;
    private string? challengeId;
    private ReleaseView? availableRelease;
    private ReleaseView? updateForPrompt;
    private CancellationTokenSource? updateCancellation;
    private bool updateDownloading;
    private bool statsRefreshRunning;
    private bool usageRefreshRunning;
    private bool sessionRefreshRunning;
    private bool tunnelServiceAvailable;
    /// <summary>
    /// Since this field has no initial value, it starts as None, the first member of
    /// PendingLoginAction.
    /// </summary>
    private PendingLoginAction pendingLoginAction;
    private bool loadingNodes;
    private bool initialLoadComplete;
    private bool handlingUnexpectedExit;
    private int usageRefreshTicks;
    /// <summary>
    /// This starts Idle.
    /// </summary>
    private RemoteDataState remoteDataState = RemoteDataState.Idle;
    private DateTimeOffset? connectionStartedAt;
    /// <summary>
    /// Without an initializer this holds default(DateTimeOffset), which equals
    /// DateTimeOffset.MinValue.
    /// </summary>
    private DateTimeOffset suppressAutoConnectUntil;
    private bool autoConnectRunning;
    private bool authenticationRunning;
    private bool welcomeRegistrationReady;
    private bool purchaseRunning;
    private int? selectedPeriod;
    private string? preferredPlanId;
    private long paymentMonitorRevision;
    private long checkoutRevision;
    private long checkoutDraftRevision;
    private bool loadingCheckoutOptions;
    private bool loadingCheckoutDraft;
    private bool checkoutWalletFailed;
    private bool forceCheckoutQuote;
    /// <summary>
    /// This starts at Automatic rather than the enum's first member.
    /// </summary>
    private CheckoutPromotion checkoutPromotion = CheckoutPromotion.Automatic;
    private DateTimeOffset? checkoutWalletExpiry;
    private string? quotedPlanId;
    /// <summary>
    /// The shape of CheckoutQuoteAsync: accepted code, list price, discount and payable, all in
    /// fen, so a 3000 plan with a 500 coupon reads ("SPRING", 3000, 500, 2500).
    /// </summary>
    private (string Code, long Amount, long Discount, long Payable)? checkoutQuote;
    /// <summary>
    /// This has the same tuple shape as checkoutQuote, and being nullable it can also hold no
    /// value.
    /// </summary>
    private (string Code, long Amount, long Discount, long Payable)? checkoutDraft;
    private bool checkingPayment;
    private bool paymentSyncPending;
    private OrderView? activePaymentOrder;
    private OrderView? recentPaymentOrder;
    private CancellationTokenSource? supportLifetime;
    private bool supportReady;
    private bool supportUnread;
    private bool connectionRequestRunning;
    private Task? connectionOperation;
    private CancellationTokenSource? connectionCancellation;
    private bool exitRequested;
    private Task? nodeLatencyRefresh;
    /// <summary>
    /// MinValue sorts before every real time, so a test of the form now &gt;= this field passes on
    /// the first pass.
    /// </summary>
    private DateTimeOffset nextLatencyRefreshAt = DateTimeOffset.MinValue;
    private long latencyBatchGeneration;
    private bool accountDetailsLoaded;
    private bool accountDetailsLoading;
    private bool usageDetailsLoading;
    /// <summary>
    /// Like suppressAutoConnectUntil, this defaults to a value equal to DateTimeOffset.MinValue.
    /// </summary>
    private DateTimeOffset nextActivationRefreshAt;
    /// <summary>
    /// This pairs a path with a source string and stays null until both are set together.
    /// </summary>
    private (string Path, string Source)? couponReminderOwner;
    private bool couponReminderRunning;
    private string? accountRefreshMessageKey;
    private long connectionIntentGeneration;

    /// <summary>
    /// The previous upload total, download total and read time are kept together, so a later
    /// reading can be compared with the one before.
    /// </summary>
    private long previousUpload;
    private long previousDownload;
    private DateTimeOffset? previousStatsAt;
    private int probes;
    private int lostProbes;
    private bool reconnectEligible;
    private int? activeProxyPort;
    private IPAddress? activeNodeEndpoint;
    private string? activeLatencyKey;
    private bool healthCheckRunning;
    private DateTimeOffset? healthFailureSince;
    private int reconnectAttempt;
    private long? recoveryBegan;
    private bool waitingForRecoveryNetwork;
    /// <summary>
    /// The recovery, health and tick times all start at MinValue, so each is already earlier than
    /// any current time.
    /// </summary>
    private DateTimeOffset nextRecoveryAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset lastHealthCheck = DateTimeOffset.MinValue;
    private DateTimeOffset lastConnectionTick = DateTimeOffset.MinValue;
    private string? physicalNetwork;
    private AnnouncementView? displayedHomeAnnouncement;
    private DateTimeOffset nextAnnouncementFetch = DateTimeOffset.MinValue;
    private bool announcementLoading;
    private AnimationClock? announcementAnimation;
    private bool exportingDiagnostics;

    /// <summary>
    /// AuthFlow has five members, with Login first.
    /// </summary>
    private enum AuthFlow
    {
        Login,
        Register,
        Reset,
        Automatic,
        Qr,
    }

    /// <summary>
    /// Only two members exist, so a pending action is either nothing or a connect.
    /// </summary>
    private enum PendingLoginAction
    {
        /// <summary>
        /// Keep None first, because an unassigned PendingLoginAction field holds the first
        /// member.
        /// </summary>
        None,
        /// <summary>Connect once signed in.</summary>
        Connect,
    }
}
