namespace Torvero.App.Models;

sealed class ConnectionEntitlementDeniedException : InvalidOperationException
{
    string _code = "";
    /// <summary>
    /// Only these two codes need renewal; the default empty code never does.
    /// </summary>
    public bool RequiresRenewal => _code is "TrialExpired" or "SubscriptionRequired";
}
