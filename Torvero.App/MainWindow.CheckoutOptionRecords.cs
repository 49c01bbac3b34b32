using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private sealed record CheckoutPlanOption(bool IsAttentionPlan, string Name, string Monthly, string Quota, string Detail, PlanOffer Plan);
    /// <summary>
    /// RemainingFen is the coupon's remaining balance in fen; checkout drops coupons at zero or
    /// below.
    /// </summary>
    private sealed record CheckoutCouponOption(string Code, string Label, string Detail, long RemainingFen);
}
