/*
 * Defines the version number and name constants for the service's pipe protocol.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Torvero.Service;

internal sealed class WfpFilterManager : IDisposable
{
    internal const uint EngineAuthenticationService = 10;
    /// <summary>
    /// The ALE connect layer ids for IPv4 and IPv6; the AleConnectV4 and AleConnectV6 Guids
    /// below are built from them.
    /// </summary>
    internal const string AleConnectV4Id = "c38d57d1-05a7-4c33-904f-7fbceee60e82";
    internal const string AleConnectV6Id = "4a72393b-319f-44bc-84c3-ba54dcb3b6b4";
    /// <summary>
    /// Engine handle from FwpmEngineOpen0; zero means not yet opened, and Dispose sets it back to
    /// zero so a later call reopens it.
    /// </summary>
    private nint engine;
    private bool sublayerReady;
    /// <summary>
    /// Prefixed to the lowercased path before hashing in AppFilterKey, so the keys depend on both
    /// this text and the path.
    /// </summary>
    private const string ProductFilterNamespace = "torvero-anytls-v2-app:";

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string? serverName, uint authnService, nint authIdentity, nint session, out nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerAdd0(nint engineHandle, ref FwpmSublayer sublayer, nint securityDescriptor);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterAdd0(nint engineHandle, ref FwpmFilter filter, nint securityDescriptor, out ulong id);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);
    [DllImport("fwpuclnt.dll")]
    private static extern void FwpmFreeMemory0(ref nint pointer);

    /// <summary>
    /// Set only after both block filters are added; Disarm clears it before deleting, so it reads
    /// false even if a delete then throws.
    /// </summary>
    public bool IsArmed { get; private set; }

    public void Arm()
    {
        EnsureEngine();
        // IPv4 is added before IPv6; if the IPv6 add throws, the IPv4 filter stays in place and
        // IsArmed keeps its previous value.
        AddBlockFilter(V4FilterKey, AleConnectV4, "sellanex VPN fail-closed IPv4");
        AddBlockFilter(V6FilterKey, AleConnectV6, "sellanex VPN fail-closed IPv6");
        IsArmed = true;
    }

    public void Disarm()
    {
        EnsureEngine();
        IsArmed = false;
        DeleteIfPresent(V4FilterKey);
        DeleteIfPresent(V6FilterKey);
    }

    public void Reconcile(bool shouldArm)
    {
        if (shouldArm) Arm(); else Disarm();
    }

    public void ApplyBlockedApplications(IEnumerable<string> applicationPaths)
    {
        EnsureEngine();
        // Paths are made absolute and deduplicated ignoring case, so C:\A\x.exe and c:\a\X.EXE
        // give one entry and one key.
        var next = applicationPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var nextKeys = next.Select(AppFilterKey).ToHashSet();
        // Keys tracked from an earlier call but absent now have both layer filters deleted;
        // ToArray snapshots the difference because the loop removes from the set that Except reads
        // lazily.
        foreach (var old in applicationFilterKeys.Except(nextKeys).ToArray())
        {
            DeleteIfPresent(DeriveLayerKey(old, AleConnectV4));
            DeleteIfPresent(DeriveLayerKey(old, AleConnectV6));
            applicationFilterKeys.Remove(old);
        }
        // Every listed path is added again even if unchanged, and AddApplicationBlockFilter
        // deletes each layer filter before adding it, so repeating a list replaces rather than
        // duplicates; an exception stops the loop, leaving later paths unapplied.
        foreach (var path in next)
        {
            var key = AppFilterKey(path);
            // The key is tracked before its layer filters are added, so a filter left by an add that
            // failed halfway is removed by a later apply.
            applicationFilterKeys.Add(key);
            AddApplicationBlockFilter(key, path);
        }
    }

    public void SetRecoveryAccess(string? nodeAddress = null, int port = 0)
    {
        EnsureEngine();
        // Earlier recovery permits are removed first, so permits from a previous call do not
        // remain.
        ClearRecoveryAccess();
        // The client path is fixed relative to the base directory: a base of C:\X\Service\
        // resolves to C:\X\App\ plus the client file name.
        var client = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", "Torvero.AnyTLS.App.exe"));
        AddRecoveryPermit(client, null, 0);
        if (nodeAddress is not null)
        {
            // Only an IPv4 literal with a port from 1 to 65535 is accepted; "::1" or port 0
            // throws, after the client permit has already been added.
            if (!IPAddress.TryParse(nodeAddress, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || port is < 1 or > 65535)
                throw new InvalidDataException("InvalidNodeAddress");
            // The runtime executable gets a permit limited to that address and port, on the IPv4
            // layer only.
            AddRecoveryPermit(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", "Runtime", "mihomo-anytls.exe")), ip, port);
        }
    }

    public void ClearRecoveryAccess()
    {
        EnsureEngine();
        // Keys are rebuilt from the same "recovery:" plus full-path text that AddRecoveryPermit
        // hashes, so both must form the path identically or the delete misses; both layers are
        // deleted for each executable, and a missing filter is tolerated.
        foreach (var relative in new[] { "Torvero.AnyTLS.App.exe", Path.Combine("Runtime", "mihomo-anytls.exe") })
        {
            foreach (var layer in new[] { AleConnectV4, AleConnectV6 })
                DeleteIfPresent(DeriveLayerKey(AppFilterKey("recovery:" + Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", relative))), layer));
        }
    }

    /// <summary>
    /// Adds one permit filter per chosen layer for the executable at path, all sharing a single
    /// unmanaged condition array that grows from two conditions to four when an address is given.
    /// </summary>
    private void AddRecoveryPermit(string path, IPAddress? address, int port)
    {
        // The app id returned here is released by FwpmFreeMemory0 in the finally block, and its
        // pointer becomes the first condition's value.
        var result = FwpmGetAppIdFromFileName0(path, out var appId);
        if (result != 0) throw new Win32Exception((int)result, "Unable to resolve recovery application identity");
        var conditions = new List<FwpmFilterCondition>
        {
            new() { FieldKey = new("d78e1e87-8644-4ea5-9437-d809ecefc971"), ConditionValue = new() { Type = 12, Value = (ulong)appId.ToInt64() } },
            new() { FieldKey = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7"), ConditionValue = new() { Type = 1, Value = 6 } }
        };
        var bytes = IntPtr.Zero; var memory = IntPtr.Zero;
        try
        {
            if (address is not null)
            {
                bytes = Marshal.AllocHGlobal(8);
                Marshal.WriteInt32(bytes, (int)BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())); Marshal.WriteInt32(bytes, 4, -1);
                conditions.Add(new() { FieldKey = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045"), ConditionValue = new() { Type = 0x100, Value = (ulong)bytes.ToInt64() } });
                conditions.Add(new() { FieldKey = new("c35a604d-d22b-4e1a-91b4-68f674ee674b"), ConditionValue = new() { Type = 2, Value = (ulong)port } });
            }
            var size = Marshal.SizeOf<FwpmFilterCondition>();
            memory = Marshal.AllocHGlobal(size * conditions.Count);
            // Conditions are copied back to back at offsets of size times index, forming the
            // contiguous array that FilterCondition points to.
            for (var i = 0; i < conditions.Count; i++) Marshal.StructureToPtr(conditions[i], memory + size * i, false);
            // Without an address the permit covers both layers; with one it covers only IPv4,
            // matching the IPv4-only address check.
            foreach (var layerKey in address is null ? new[] { AleConnectV4, AleConnectV6 } : new[] { AleConnectV4 })
            {
                // The "recovery:" prefix gives keys distinct from an application block key for the
                // same path.
                var key = DeriveLayerKey(AppFilterKey("recovery:" + path), layerKey);
                // Deleting first lets a repeated call replace the filter instead of colliding with
                // an existing key.
                DeleteIfPresent(key);
                // Weight value 14 is one below the 15 given to application block filters in the
                // same sublayer.
                FwpmFilter filter = new() { FilterKey = key, LayerKey = layerKey, SubLayerKey = ProductSublayer, Flags = 1,
                    DisplayData = new FwpmDisplayData { Name = "SellaNex AnyTLS recovery", Description = "Installed client control TCP or exact node transport" },
                    Weight = new() { Type = 1, Value = 14 }, NumFilterConditions = (uint)conditions.Count, FilterCondition = memory,
                    Action = new FwpmAction { Type = 0x1002 } };
                result = FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out _);
                // Unlike AddBlockFilter, any nonzero result throws here.
                if (result != 0) throw new Win32Exception((int)result, "Unable to add recovery filter");
            }
        }
        finally
        {
            // Both blocks are freed only after all adds, since every filter was built from
            // pointers into them.
            if (memory != IntPtr.Zero) Marshal.FreeHGlobal(memory);
            if (bytes != IntPtr.Zero) Marshal.FreeHGlobal(bytes);
            FwpmFreeMemory0(ref appId);
        }
    }

    /// <summary>
    /// Opens the engine handle on first use and registers the sublayer once per handle.
    /// </summary>
    private void EnsureEngine()
    {
        if (engine == IntPtr.Zero)
        {
            var result = FwpmEngineOpen0(null, EngineAuthenticationService, IntPtr.Zero, IntPtr.Zero, out engine);
            if (result != 0) throw new Win32Exception((int)result, "Unable to open WFP engine");
        }
        if (!sublayerReady)
        {
            FwpmSublayer sublayer = new()
            {
                SubLayerKey = ProductSublayer,
                DisplayData = new FwpmDisplayData { Name = "SellaNex AnyTLS", Description = "AnyTLS v2 fail-closed and application filters" },
                Flags = 1, Weight = 0xffff
            };
            var result = FwpmSubLayerAdd0(engine, ref sublayer, IntPtr.Zero);
            // One specific nonzero result is accepted like success, and sublayerReady is then set
            // so later calls skip the add.
            if (result != 0 && result != 0x80320009) throw new Win32Exception((int)result, "Unable to register AnyTLS WFP sublayer");
            sublayerReady = true;
        }
    }

    /// <summary>
    /// Adds a fixed-key block filter on one layer, with its single condition in unmanaged memory
    /// that is freed once the add returns.
    /// </summary>
    private void AddBlockFilter(Guid key, Guid layer, string name)
    {
        const int FwpEmpty = 0;
        var condition = Marshal.AllocHGlobal(Marshal.SizeOf<FwpmFilterCondition>());
        try
        {
            Marshal.StructureToPtr(new FwpmFilterCondition
            {
                FieldKey = new Guid("632ce23b-5167-435c-86d7-e903684aa80c"), // FWPM_CONDITION_FLAGS
                MatchType = 8, // FWP_MATCH_FLAGS_NONE_SET
                ConditionValue = new FwpValue { Type = 3, Value = 1 } // FWP_UINT32, FWP_CONDITION_FLAG_IS_LOOPBACK
            }, condition, false);
            FwpmFilter filter = new()
            {
                FilterKey = key,
                DisplayData = new FwpmDisplayData { Name = name, Description = "Blocks outbound traffic while the tunnel is unavailable" },
                Flags = 1,
                LayerKey = layer,
                SubLayerKey = ProductSublayer,
                Weight = new FwpValue { Type = FwpEmpty },
                NumFilterConditions = 1,
                FilterCondition = condition,
                Action = new FwpmAction { Type = 0x1001 } // FWP_ACTION_BLOCK
            };
            var result = FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out _);
            // Besides success, one specific nonzero result is accepted; any other throws with the
            // filter's name.
            if (result != 0 && result != 0x80320009)
                throw new Win32Exception((int)result, "Unable to add " + name);
        }
        finally { Marshal.FreeHGlobal(condition); }
    }

    /// <summary>
    /// Blocks the application at path on both connect layers with one condition shared by both
    /// filters; the keys come from DeriveLayerKey so ApplyBlockedApplications can later delete them
    /// by key.
    /// </summary>
    private void AddApplicationBlockFilter(Guid key, string path)
    {
        var result = FwpmGetAppIdFromFileName0(path, out var appId);
        if (result != 0) throw new Win32Exception((int)result, "Unable to resolve blocked application identity");
        var condition = Marshal.AllocHGlobal(Marshal.SizeOf<FwpmFilterCondition>());
        try
        {
            // The app id pointer is the condition value, so the app id memory is released only
            // after both adds.
            FwpmFilterCondition appCondition = new() { FieldKey = new("d78e1e87-8644-4ea5-9437-d809ecefc971"), MatchType = 0, ConditionValue = new() { Type = 12, Value = (ulong)appId.ToInt64() } };
            Marshal.StructureToPtr(appCondition, condition, false);
            foreach (var layer in new[] { AleConnectV4, AleConnectV6 })
            {
                var layerKey = DeriveLayerKey(key, layer);
                DeleteIfPresent(layerKey);
                FwpmFilter filter = new()
                {
                    FilterKey = layerKey,
                    DisplayData = new FwpmDisplayData { Name = "sellanex VPN blocked application", Description = "User-configured application network block" },
                    Flags = 1, LayerKey = layer, SubLayerKey = ProductSublayer,
                    Weight = new FwpValue { Type = 1, Value = 15 },
                    NumFilterConditions = 1, FilterCondition = condition,
                    Action = new FwpmAction { Type = 0x1001 }
                };
                result = FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out _);
                if (result != 0) throw new Win32Exception((int)result, "Unable to add application WFP filter");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(condition);
            FwpmFreeMemory0(ref appId);
        }
    }

    /// <summary>
    /// The first 16 bytes of the SHA-256 of the namespace plus the lowercased path become the Guid,
    /// so a path gives the same key in every run and instance.
    /// </summary>
    private static Guid AppFilterKey(string path) => new(SHA256.HashData(Encoding.UTF8.GetBytes(ProductFilterNamespace + path.ToLowerInvariant()))[..16]);
    /// <summary>
    /// Hashes the 32 bytes of the application key followed by the layer id and keeps 16, giving a
    /// reproducible key per application and layer.
    /// </summary>
    private static Guid DeriveLayerKey(Guid app, Guid layer) => new(SHA256.HashData(app.ToByteArray().Concat(layer.ToByteArray()).ToArray())[..16]);
    /// <summary>
    /// Held only in this instance's memory and starting empty, so ApplyBlockedApplications deletes
    /// only filters whose keys this instance has tracked.
    /// </summary>
    private readonly HashSet<Guid> applicationFilterKeys = [];

    private static readonly Guid AleConnectV4 = new(AleConnectV4Id);
    private static readonly Guid AleConnectV6 = new(AleConnectV6Id);
    private static readonly Guid ProductSublayer = new("40835c9c-68de-48b2-b11b-d6b113c444d6");
    private static readonly Guid V4FilterKey = new("93ca92fc-45c7-4418-a909-f771cc9cb63b");
    private static readonly Guid V6FilterKey = new("187df567-a09e-4ec9-a296-c983ca6e33b2");

    /// <summary>
    /// Besides success, one specific nonzero result is accepted, so callers can delete keys that
    /// may not exist.
    /// </summary>
    private void DeleteIfPresent(Guid key)
    {
        var result = FwpmFilterDeleteByKey0(engine, ref key);
        if (result != 0 && result != 0x80320003)
            throw new Win32Exception((int)result, "Unable to remove WFP filter");
    }

    /// <summary>
    /// A later filter call reopens the engine and registers the sublayer again; a second Dispose
    /// returns early.
    /// </summary>
    public void Dispose()
    {
        if (engine == IntPtr.Zero) return;
        FwpmEngineClose0(engine);
        engine = IntPtr.Zero;
        sublayerReady = false;
    }

    /// <summary>
    /// Type at offset 0 and an 8-byte Value at offset 8, 16 bytes in all; Value holds either a
    /// number or a pointer cast to ulong, as with the app id and the address block.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] private struct FwpValue
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public ulong Value;
    }
    /// <summary>
    /// Only Type is set anywhere here; FilterType stays an empty Guid.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)] private struct FwpmAction
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(4)] public Guid FilterType;
    }

    /// <summary>
    /// Left zeroed in every filter and sublayer built here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FwpmByteBlob
    {
        public uint Size;
        public nint Data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FwpmDisplayData
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Description;
    }

    /// <summary>
    /// Passed by ref to FwpmFilterAdd0, so field order and types must follow the native layout; the
    /// provider fields, RawContext, Reserved, FilterId and EffectiveWeight stay at their defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FwpmFilter
    {
        public Guid FilterKey;
        public FwpmDisplayData DisplayData;
        public uint Flags;
        public nint ProviderKey;
        public FwpmByteBlob ProviderData;
        public Guid LayerKey;
        public Guid SubLayerKey;
        public FwpValue Weight;
        public uint NumFilterConditions;
        public nint FilterCondition;
        public FwpmAction Action;
        public ulong RawContext;
        public nint Reserved;
        public ulong FilterId;
        public FwpValue EffectiveWeight;
    }
    /// <summary>
    /// Sequential by default; each instance is copied into unmanaged memory with StructureToPtr.
    /// </summary>
    private struct FwpmFilterCondition
    {
        public Guid FieldKey;
        public uint MatchType;
        public FwpValue ConditionValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FwpmSublayer
    {
        public Guid SubLayerKey;
        public FwpmDisplayData DisplayData;
        public uint Flags;
        public nint ProviderKey;
        public FwpmByteBlob ProviderData;
        /// <summary>
        /// EnsureEngine sets this to 0xffff, the largest ushort value.
        /// </summary>
        public ushort Weight;
    }
}
