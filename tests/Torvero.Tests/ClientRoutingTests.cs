/*
 * Tests RoutingSettingsStore.ApplyModeChangeAsync with fakes. One callback records each from>to
 * switch, a query returns a fixed live mode, and another callback captures what is saved. Settings
 * are saved only when the switch succeeds. On failure a rollback call is expected only when the
 * live mode shows the service actually moved.
 */
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>A live global↔exclude change: saved only on success, rolled back when the service moved.</summary>
public sealed class ClientRoutingTests
{
    /// <summary>
    /// Exclude is the default settings; Global differs from it only in Mode.
    /// </summary>
    private static readonly RoutingSettings Exclude = RoutingSettings.Default, Global = RoutingSettings.Default with { Mode = "global" };

    private static async Task<(List<string> Calls, RoutingSettings? Saved, Exception? Error)> Change(RoutingSettings updated, bool fails, string liveMode, bool rollbackFails = false)
    {
        var calls = new List<string>();
        RoutingSettings? saved = null;
        // The first apply call fails when fails is set and the second (the rollback) fails when
        // rollbackFails is set, both with RoutingModeUnavailable.
        var error = await Record.ExceptionAsync(() => RoutingSettingsStore.ApplyModeChangeAsync(Exclude, updated,
            (from, to) =>
            {
                calls.Add(from + ">" + to);
                return calls.Count == 1 && fails || calls.Count == 2 && rollbackFails ? Task.FromException(new InvalidOperationException("RoutingModeUnavailable")) : Task.CompletedTask;
            },
            () => Task.FromResult(liveMode), value => saved = value));
        return (calls, saved, error);
    }

    [Fact]
    public async Task ApplyModeChangeSavesOnlyWhatTheServiceApplied()
    {
        var applied = await Change(Global, fails: false, liveMode: "global");
        Assert.Equal(["exclude>global"], applied.Calls);
        Assert.Equal((Global, null), (applied.Saved, applied.Error));

        var moved = await Change(Global, fails: true, liveMode: "global");
        Assert.Equal(["exclude>global", "global>exclude"], moved.Calls);
        Assert.Equal(("RoutingModeUnavailable", null), (moved.Error!.Message, moved.Saved));

        // The service still reports exclude, so no rollback call is made and the original error is
        // kept.
        var unmoved = await Change(Global, fails: true, liveMode: "exclude");
        Assert.Equal((1, "RoutingModeUnavailable"), (unmoved.Calls.Count, unmoved.Error!.Message));

        // An unrecognised live mode, or a rollback that throws, surfaces as RoutingRollbackFailed.
        Assert.Equal("RoutingRollbackFailed", (await Change(Global, fails: true, liveMode: "")).Error!.Message);
        Assert.Equal("RoutingRollbackFailed", (await Change(Global, fails: true, liveMode: "global", rollbackFails: true)).Error!.Message);

        // Changing anything besides Mode is refused as InvalidRoutingRules before the service is
        // called.
        var notModeOnly = await Change(Global with { AllowLan = false }, fails: false, liveMode: "global");
        Assert.Equal(("InvalidRoutingRules", 0), (notModeOnly.Error!.Message, notModeOnly.Calls.Count));
    }
}
