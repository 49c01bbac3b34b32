using System.Collections.ObjectModel;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App.ViewModels;

/// <summary>The account tab: identity line, referral and diagnostics texts and the account lists.</summary>
public sealed class AccountViewModel : ObservableViewModel
{
    private string subtitle = LocalizedText.Get("AccountSubtitle");
    private bool signedIn;
    private string referral = "—";
    private string diagnostics = "";

    public string Subtitle { get => subtitle; set => Set(ref subtitle, value); }
    public bool SignedIn { get => signedIn; set => Set(ref signedIn, value); }
    public string Referral { get => referral; set => Set(ref referral, value); }
    /// <summary>The diagnostics report (JSON) that copy, export and new tickets take.</summary>
    public string Diagnostics { get => diagnostics; set => Set(ref diagnostics, value); }

    public ObservableCollection<DeviceView> Devices { get; } = [];
    public ObservableCollection<OrderView> Orders { get; } = [];
    public ObservableCollection<SessionView> Sessions { get; } = [];
    public ObservableCollection<NotificationView> Notifications { get; } = [];
    public ObservableCollection<TicketView> Tickets { get; } = [];
    public ObservableCollection<RefundView> Refunds { get; } = [];
    public ObservableCollection<TicketMessageView> TicketMessages { get; } = [];

    public void ReplaceDevices(IEnumerable<DeviceView> items) => Fill(Devices, items);
    public void ReplaceOrders(IEnumerable<OrderView> items) => Fill(Orders, items);
    public void ReplaceTicketMessages(IEnumerable<TicketMessageView> items) => Fill(TicketMessages, items);

    /// <summary>Replaces the four lists that load together with the account page.</summary>
    public void ReplaceFeatures(IEnumerable<SessionView> sessions, IEnumerable<NotificationView> notifications,
        IEnumerable<TicketView> tickets, IEnumerable<RefundView> refunds)
    {
        Fill(Sessions, sessions);
        Fill(Notifications, notifications);
        Fill(Tickets, tickets);
        Fill(Refunds, refunds);
    }

    /// <summary>The items are copied first, so a list may be refilled from itself (Orders from Orders.Where(...)).</summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        var copy = items.ToArray();
        target.Clear();
        foreach (var item in copy) target.Add(item);
    }
}
