/*
 * Keeps one string secret in the Windows Credential Manager under a single generic target, calling
 * advapi32 directly through P/Invoke. Save writes the string as UTF-16 bytes. Read returns it, or
 * null when no entry exists. Delete removes the entry. NativeCredential mirrors the native
 * credential record so it can be marshalled in both directions. The exception type declared first
 * carries a challenge id and URL under a fixed message.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Torvero.App.Services;

/// <summary>
/// Carries the challenge id and URL as properties. The message is always the same fixed text, so
/// callers tell cases apart by type and properties.
/// </summary>
internal sealed class RiskChallengeRequiredException(string challengeId, string url) : InvalidOperationException("RiskChallengeRequired")
{
    public string ChallengeId { get; } = challengeId;
    public string Url { get; } = url;
}

/// <summary>
/// Each instance reads and writes exactly one target name, which defaults to the product constant.
/// </summary>
public sealed class CredentialStore(string target = CredentialStore.ProductCredentialTarget)
{
    private const string ProductCredentialTarget = "SellanexAnyTLS/v2/Credential";

    public void Save(string value)
    {
        // Null, empty and whitespace-only values are rejected before any native call.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Credential is required", nameof(value));
        // These bytes are used only for the size: UTF-16 takes two bytes per char, so "abc" gives
        // 6.
        var bytes = Encoding.Unicode.GetBytes(value);
        // The blob points at an unmanaged UTF-16 copy of the string, which the native write reads.
        var blob = Marshal.StringToCoTaskMemUni(value);
        try
        {
            var credential = new NativeCredential
            {
                Type = 1, // CRED_TYPE_GENERIC
                TargetName = target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = 2, // CRED_PERSIST_LOCAL_MACHINE
                UserName = Environment.UserName
            };
            if (!CredWrite(ref credential, 0)) throw new InvalidOperationException($"Credential Manager write failed: {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            // The unmanaged copy is zeroed before it is freed, whether or not the write succeeded.
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    public string? Read()
    {
        if (!CredRead(target, 1, 0, out var ptr))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == 1168) return null; // ERROR_NOT_FOUND
            throw new InvalidOperationException($"Credential Manager read failed: {error}");
        }
        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(ptr);
            // The blob size is in bytes, so it is halved to get the char count: 6 bytes read back
            // as 3 chars.
            return credential.CredentialBlobSize == 0
                ? null
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // Frees the buffer that CredRead allocated, after PtrToStructure has copied the fields
            // out.
            CredFree(ptr);
        }
    }

    /// <summary>
    /// The return value is discarded, so deleting an entry that does not exist raises nothing.
    /// </summary>
    public void Delete() => CredDelete(target, 1, 0);

    /// <summary>
    /// Field order must match the native CREDENTIALW record, and Unicode marshals the strings as
    /// UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree([In] IntPtr cred);
}
