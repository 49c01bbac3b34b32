/*
 * Defines the private records that hold one plan choice and one wallet coupon choice for the
 * checkout view.
 */
using System.Windows;
using Torvero.App.Models;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private sealed record CheckoutPlanOption(bool IsAttentionPlan, string Name, string Monthly, string Quota, string Detail, PlanOffer Plan);
    private sealed record CheckoutCouponOption(string Code, string Label, string Detail, long RemainingFen);
}
