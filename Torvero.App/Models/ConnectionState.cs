namespace Torvero.App.Models;

/// <summary>
/// Tunnel states. Idle comes first, so a new ConnectionStateMachine starts there. The window's
/// other names are the same states: Disconnected is Idle, Stopping is Disconnecting and Switching
/// (changing line while connected) is Reconnecting.
/// </summary>
public enum ConnectionState
{
    Idle,
    PermissionRequired,
    Connecting,
    Connected,
    Reconnecting,
    Blocked,
    Disconnecting,
    Error,
    Disconnected = Idle,
    Stopping = Disconnecting,
    Switching = Reconnecting
}

/// <summary>
/// Freshness of the account data shown in the window: Idle before the first load, Loading while
/// one runs, Fresh after a success, Stale when an older copy is kept after a failed reload,
/// Failed when a refresh failed while older data is shown, Offline when a load failed and a
/// cached entitlement is still shown, and Unavailable when no entitlement was ever loaded.
/// </summary>
public enum RemoteDataState
{
    Idle,
    Loading,
    Fresh,
    Stale,
    Failed,
    Offline,
    Unavailable
}

/// <summary>
/// How checkout picks a coupon: Automatic takes the best wallet coupon, Wallet the one the user
/// chose, Code a typed promo code and None no coupon at all.
/// </summary>
public enum CheckoutPromotion
{
    Automatic,
    Wallet,
    Code,
    None
}
