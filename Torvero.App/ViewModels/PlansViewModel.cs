using System.Collections.ObjectModel;
using Torvero.App.Models;

namespace Torvero.App.ViewModels;

/// <summary>The plans tab: the offers, the chosen one, the purchase button and the entitlement meter.</summary>
public sealed class PlansViewModel : ObservableViewModel
{
    private PlanOffer? selected;
    private string purchaseAction = "";
    private bool canPurchase;
    private string entitlementTitle = "";
    private string used = "—";
    private string total = "—";
    private string remaining = "—";
    private string usage = "";
    private double usagePercent;
    private bool usageMeterVisible;

    public ObservableCollection<PlanOffer> Items { get; } = [];

    /// <summary>The chosen offer; its card, and only its card, is marked chosen.</summary>
    public PlanOffer? Selected
    {
        get => selected;
        set
        {
            // Stored by reference: a reloaded offer equal in value is still a new instance.
            selected = value;
            OnPropertyChanged();
            foreach (var plan in Items) plan.IsChosen = ReferenceEquals(plan, value);
        }
    }

    public string PurchaseAction { get => purchaseAction; set => Set(ref purchaseAction, value); }
    public bool CanPurchase { get => canPurchase; set => Set(ref canPurchase, value); }
    public string EntitlementTitle { get => entitlementTitle; set => Set(ref entitlementTitle, value); }
    public string Used { get => used; set => Set(ref used, value); }
    public string Total { get => total; set => Set(ref total, value); }
    public string Remaining { get => remaining; set => Set(ref remaining, value); }
    public string Usage { get => usage; set => Set(ref usage, value); }
    /// <summary>Share of the quota used, 0 to 100.</summary>
    public double UsagePercent { get => usagePercent; set => Set(ref usagePercent, value); }
    public bool UsageMeterVisible { get => usageMeterVisible; set => Set(ref usageMeterVisible, value); }

    public void Replace(IEnumerable<PlanOffer> plans)
    {
        Items.Clear();
        foreach (var plan in plans) Items.Add(plan);
    }
}
