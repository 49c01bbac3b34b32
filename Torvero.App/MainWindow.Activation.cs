using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
    /// <summary>
    /// Takes an activation (a start argument or one forwarded by a second start). Only an invite that
    /// ReferralActivation accepts counts: it becomes pendingReferralCode, which the first load processes,
    /// or, once loaded, is processed at once with the window brought forward. Anything else is ignored.
    /// </summary>
    internal void HandleActivation(string? activation, bool forwarded)
    {
        if (ReferralActivation.Parse(activation, BuildConfiguration.Current.InviteBase) is not { } code) return;
        pendingReferralCode = code;
        if (forwarded) RestoreWindow();
        if (initialLoadComplete) _ = ProcessPendingReferralAsync();
    }
}
