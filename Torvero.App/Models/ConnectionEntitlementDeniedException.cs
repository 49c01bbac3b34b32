namespace Torvero.App.Models;

sealed class ConnectionEntitlementDeniedException : InvalidOperationException
{
    string _code = "";
    /// <summary>
    /// The message is the server's denial reason, or SubscriptionRequired when it gave none (as in
    /// ParseAnyTLSBootstrap), so FriendlyError and EndsAccess read it like any other code.
    /// </summary>
    public ConnectionEntitlementDeniedException(string code, bool fromHeartbeat)
        : base(string.IsNullOrWhiteSpace(code) ? "SubscriptionRequired" : code)
    {
        _code = Message;
        FromHeartbeat = fromHeartbeat;
    }
    /// <summary>True when the bootstrap-time heartbeat refused, false for the usage check.</summary>
    public bool FromHeartbeat { get; }
    /// <summary>
    /// Only these two codes need renewal; QuotaExceeded and any other reason never do.
    /// </summary>
    public bool RequiresRenewal => _code is "TrialExpired" or "SubscriptionRequired";
}
