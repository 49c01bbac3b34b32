using System.Reflection;
using System.Runtime.InteropServices;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// Runs WfpFilterManager against the filter engine in stubs/ (libfwpuclnt.dll.so beside this assembly). Whether a filter
/// is in place is read through the engine's own API: deleting its key gives 0 when it was there and FilterNotFound when not.
/// </summary>
[Collection("WFP engine")]
public sealed class WfpFilterManagerTests
{
    private const uint FilterNotFound = 0x80320003;
    private static readonly Guid V4 = new(WfpFilterManager.AleConnectV4Id), V6 = new(WfpFilterManager.AleConnectV6Id);

    [Fact]
    public void ArmAndDisarmCanBeRepeated()
    {
        using var first = new WfpFilterManager();
        first.Arm();
        // A second manager meets the sublayer and both filters already in place, as after a service restart.
        using var second = new WfpFilterManager();
        second.Arm();
        Assert.True(second.IsArmed);
        Assert.Equal([0u, 0u], Remove(Field("V4FilterKey"), Field("V6FilterKey")));
        second.Reconcile(true);
        second.Disarm();
        second.Reconcile(false);
        Assert.False(second.IsArmed);
        Assert.Equal([FilterNotFound, FilterNotFound], Remove(Field("V4FilterKey"), Field("V6FilterKey")));
    }

    [Fact]
    public void ASmallerSetRemovesExactlyTheDroppedApplications()
    {
        var (kept, dropped, other) = (TempPath("kept.exe"), TempPath("dropped.exe"), TempPath("other.exe"));
        using var wfp = new WfpFilterManager();
        wfp.ApplyBlockedApplications([kept, dropped, other]);
        // The same path in another case is the same application.
        wfp.ApplyBlockedApplications([kept.ToUpperInvariant(), other]);
        Assert.Equal([0u, 0u, FilterNotFound, FilterNotFound, 0u, 0u],
            Remove(Key(kept, V4), Key(kept, V6), Key(dropped, V4), Key(dropped, V6), Key(other, V4), Key(other, V6)));
    }

    [Fact]
    public void AnInvalidPathLeavesTheAppliedSetInPlace()
    {
        var blocked = TempPath("blocked.exe");
        using var wfp = new WfpFilterManager();
        wfp.ApplyBlockedApplications([blocked]);
        Assert.ThrowsAny<ArgumentException>(() => wfp.ApplyBlockedApplications(["bad\0path"]));
        Assert.Equal([0u, 0u], Remove(Key(blocked, V4), Key(blocked, V6)));
    }

    [Fact]
    public void RecoveryPermitsAreReplacedAndCleared()
    {
        var client = "recovery:" + AppPath("Torvero.AnyTLS.App.exe");
        var core = "recovery:" + AppPath(Path.Combine("Runtime", "mihomo-anytls.exe"));
        using var wfp = new WfpFilterManager();
        wfp.SetRecoveryAccess("127.0.0.1", 1080);
        // A permit without a node drops the node permit left by the previous call.
        wfp.SetRecoveryAccess();
        Assert.Equal([0u, FilterNotFound], Remove(Key(client, V6), Key(core, V4)));
        Assert.Throws<InvalidDataException>(() => wfp.SetRecoveryAccess("::1", 1080));
        wfp.SetRecoveryAccess("127.0.0.1", 1080);
        // Clearing with no engine open (after Dispose, as before any other call) opens it first.
        wfp.Dispose();
        wfp.ClearRecoveryAccess();
        Assert.Equal([FilterNotFound, FilterNotFound, FilterNotFound], Remove(Key(client, V4), Key(client, V6), Key(core, V4)));
    }

    private static string TempPath(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);

    private static string AppPath(string relative) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", relative));

    private static Guid Field(string name)
        => (Guid)typeof(WfpFilterManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// The per-layer filter key the manager itself derives for a path, e.g. Key("/opt/a.exe", V4).
    /// </summary>
    private static Guid Key(string path, Guid layer)
        => (Guid)Invoke("DeriveLayerKey", (Guid)Invoke("AppFilterKey", path.StartsWith("recovery:") ? path : Path.GetFullPath(path)), layer);

    private static object Invoke(string method, params object[] arguments)
        => typeof(WfpFilterManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    private static uint[] Remove(params Guid[] keys)
    {
        Assert.Equal(0u, FwpmEngineOpen0(IntPtr.Zero, WfpFilterManager.EngineAuthenticationService, IntPtr.Zero, IntPtr.Zero, out var engine));
        try { return keys.Select(key => FwpmFilterDeleteByKey0(engine, ref key)).ToArray(); }
        finally { FwpmEngineClose0(engine); }
    }

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineOpen0(nint serverName, uint authnService, nint authIdentity, nint session, out nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);
}
