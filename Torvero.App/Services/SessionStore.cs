/*
 * Keeps the signed-in session, a locally generated account key and password, per-device login
 * keys, remembered public keys and checkout attempts as strings in CredentialStore entries, with
 * records and string dictionaries stored as JSON. The automatic-account state is a single JSON
 * dictionary. ReadAutomatic loads it, and every writer changes it and then saves the whole
 * dictionary back. Checkout attempts live under a target derived from the session's user and
 * device. An older shared entry is only consulted so that its idempotency key can carry over into
 * a new attempt. Saving a session can also refresh the remembered automatic account and device
 * public keys before the session itself is written.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvero.App.Models;

namespace Torvero.App.Services;

/// <summary>
/// The session, the device keys and the checkout attempts are kept in
/// Windows Credential Manager.
/// </summary>
public sealed class SessionStore
{
    private readonly CredentialStore session = new("TataAnyTLS/v2/Auth");
    /// <summary>
    /// Older single public-key entry. Only DevicePublicKey reads it, and only when the saved
    /// session's email matches the requested account.
    /// </summary>
    private readonly CredentialStore legacyDevice = new("TataAnyTLS/v2/DevicePublicKey");
    /// <summary>
    /// Shared entry holding "fingerprint:guid" text. BeginCheckout reads it once to reuse the guid
    /// and then deletes it.
    /// </summary>
    private readonly CredentialStore checkoutAttempt = new("TataAnyTLS/v2/CheckoutAttempt");

    /// <summary>
    /// Scope is the fingerprint the attempt was begun for. Once OrderId is set, BeginCheckout
    /// returns this attempt for any fingerprint.
    /// </summary>
    internal sealed record CheckoutAttempt(string Scope, string IdempotencyKey, string? OrderId = null, string? Method = null);

    internal sealed record DeviceLoginIdentity(string UserId, string DeviceId, bool Enrolled);

    internal CheckoutAttempt? ReadCheckoutAttempt(AuthSession owner)
    {
        var data = CheckoutStore(owner).Read();
        return data is null ? null : JsonSerializer.Deserialize<CheckoutAttempt>(data);
    }

    /// <summary>
    /// An attempt that already has an order, or was begun for the same fingerprint, is returned
    /// unchanged. Otherwise a new attempt replaces it. Example: fingerprint "f1" with a shared
    /// entry of "f1:" plus a 32-hex-digit guid reuses that guid as the idempotency key. Any other
    /// shared value gets a fresh guid.
    /// </summary>
    internal CheckoutAttempt BeginCheckout(AuthSession owner, string fingerprint)
    {
        var current = ReadCheckoutAttempt(owner);
        if (current?.OrderId is not null || current?.Scope == fingerprint)
            return current!;
        var prefix = fingerprint + ":";
        var stored = checkoutAttempt.Read();
        var key = stored is not null && stored.StartsWith(prefix, StringComparison.Ordinal)
            && Guid.TryParseExact(stored[prefix.Length..], "N", out var reusable)
                ? reusable.ToString("N")
                : Guid.NewGuid().ToString("N");
        var next = new CheckoutAttempt(fingerprint, key);
        SaveCheckoutAttempt(owner, next);
        // The shared entry is deleted only after the owner-specific save returns, so an exception
        // during the save leaves the reusable key in place.
        if (stored?.StartsWith(prefix, StringComparison.Ordinal) == true)
            checkoutAttempt.Delete();
        return next;
    }

    internal void SaveCheckoutAttempt(AuthSession owner, CheckoutAttempt attempt)
        => CheckoutStore(owner).Save(JsonSerializer.Serialize(attempt));

    internal void ClearCheckoutAttempt(AuthSession owner)
        => CheckoutStore(owner).Delete();

    /// <summary>
    /// The target suffix is the uppercase hex SHA-256 of user id and device id joined by a NUL.
    /// Each user/device pair gets its own entry, and ("a","bc") cannot collide with ("ab","c").
    /// </summary>
    private static CredentialStore CheckoutStore(AuthSession owner)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{owner.UserId}\0{owner.DeviceId}"));
        return new CredentialStore($"TataAnyTLS/v2/CheckoutAttempt/{Convert.ToHexString(digest)}");
    }

    public AuthSession? Read()
    {
        var data = session.Read();
        // Blank or whitespace data counts as no session.
        return string.IsNullOrWhiteSpace(data) ? null : JsonSerializer.Deserialize<AuthSession>(data);
    }

    /// <summary>
    /// With updateDeviceIdentity, the automatic account is re-recorded when it belongs to this
    /// user. The user's stored public key is also copied to the email target. The session is
    /// written last.
    /// </summary>
    public void Save(AuthSession value, bool updateDeviceIdentity = true)
    {
        if (updateDeviceIdentity)
        {
            if (ReadAutomatic().GetValueOrDefault("userId") == value.UserId)
                RememberAutomaticAccount(value);
            var current = new CredentialStore(DeviceCredentialTarget.ForAccount(value.UserId)).Read();
            if (current is not null)
                RememberDeviceKey(value, current);
        }
        session.Save(JsonSerializer.Serialize(value));
    }

    public void Clear() => session.Delete();
    private readonly CredentialStore automatic = new("TataAnyTLS/v2/AutomaticAccount");
    private readonly CredentialStore lastDeviceLogin = new("TataAnyTLS/v2/LastDeviceLogin");

    /// <summary>
    /// A missing entry yields an empty dictionary. Stored JSON null throws.
    /// </summary>
    private Dictionary<string, string> ReadAutomatic()
    {
        var data = automatic.Read();
        return data is null
            ? []
            : JsonSerializer.Deserialize<Dictionary<string, string>>(data)
                ?? throw new InvalidOperationException("CredentialStoreUnavailable");
    }

    public bool AutomaticRegistrationAllowed =>
        session.Read() is null && RememberedDeviceLogin() is null
        && ReadAutomatic() is { } state && !state.ContainsKey("userId")
        && state.GetValueOrDefault("disabled") != "true";

    public void DisableAutomaticRegistration()
    {
        var state = ReadAutomatic();
        state["disabled"] = "true";
        automatic.Save(JsonSerializer.Serialize(state));
    }

    /// <summary>
    /// Requires being signed out. A backup that already exists blocks a second reset, so the first
    /// backup cannot be overwritten. Restoring deletes the backup and then re-reads it to confirm
    /// the delete took effect.
    /// </summary>
    public void ResetFirstUseForTesting(bool restore)
    {
        if (session.Read() is not null)
            throw new InvalidOperationException("FirstUseTestSignOutRequired");
        var backup = new CredentialStore("TataAnyTLS/v2/FirstUseTest/AutomaticAccount");
        if (restore)
        {
            var original = backup.Read() ?? throw new InvalidOperationException("FirstUseTestBackupMissing");
            automatic.Save(original);
            backup.Delete();
            if (backup.Read() is not null) throw new InvalidOperationException("CredentialStoreUnavailable");
            return;
        }
        if (backup.Read() is not null) throw new InvalidOperationException("FirstUseTestBackupExists");
        // An absent state is backed up as "{}", so a later restore writes an empty state instead
        // of failing.
        backup.Save(automatic.Read() ?? "{}");
        automatic.Save("{}");
    }

    /// <summary>
    /// Loads the P-256 key from the state, or creates the key and a 24-byte random password on
    /// first use. Generation happens only when the state is completely empty. A state with other
    /// entries but no key throws rather than being overwritten. The password is "" after
    /// ForgetGeneratedPassword.
    /// </summary>
    public (string PublicKey, string Password) AutomaticMaterial()
    {
        var state = ReadAutomatic();
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (state.TryGetValue("privateKey", out var encoded))
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(encoded), out _);
        else
        {
            if (state.Count > 0)
                throw new InvalidOperationException("CredentialStoreUnavailable");
            state["privateKey"] = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
            state["password"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            automatic.Save(JsonSerializer.Serialize(state));
        }
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()), state.GetValueOrDefault("password") ?? "");
    }

    /// <summary>
    /// Throws KeyNotFoundException when the state holds no private key. The verifier must rebuild
    /// exactly this newline-joined text. Each promotion section, with its label line, is added only
    /// when non-empty. The signature is a DER sequence over SHA-256.
    /// </summary>
    public string SignAutomaticChallenge(
        string challenge, string password, string referral, string promotionSource = "", string promotionSignal = "")
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(
            Convert.FromBase64String(ReadAutomatic()["privateKey"]), out _);
        var payload =
            $"TaTa AnyTLS device account\n{challenge}\n{password}\nwindows\n{referral}";
        if (promotionSource.Length != 0)
            payload += $"\npromotion-source-v1\n{promotionSource}";
        if (promotionSignal.Length != 0)
            payload += $"\npromotion-signal-v1\n{promotionSignal}";
        return Convert.ToBase64String(ecdsa.SignData(
            Encoding.UTF8.GetBytes(payload),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>
    /// AutomaticMaterial runs after userId is saved. Because the state is then non-empty, it can
    /// only return a key that already exists, and it throws if there is none.
    /// </summary>
    public void RememberAutomaticAccount(AuthSession account)
    {
        var state = ReadAutomatic();
        state["userId"] = account.UserId;
        state["email"] = account.Email;
        automatic.Save(JsonSerializer.Serialize(state));
        RememberDeviceKey(account, AutomaticMaterial().PublicKey);
    }

    internal DeviceLoginIdentity? RememberedDeviceLogin()
    {
        var data = lastDeviceLogin.Read();
        return data is null ? null : JsonSerializer.Deserialize<DeviceLoginIdentity>(data);
    }

    /// <summary>
    /// An explicit enrolled value wins. Otherwise the previous flag is kept only for the same user
    /// and device, and any change resets it to false.
    /// </summary>
    internal void RememberDeviceLogin(AuthSession account, bool? enrolled = null)
    {
        var existing = RememberedDeviceLogin();
        var isEnrolled = enrolled ?? (existing?.UserId == account.UserId
            && existing.DeviceId == account.DeviceId && existing.Enrolled);
        lastDeviceLogin.Save(JsonSerializer.Serialize(
            new DeviceLoginIdentity(account.UserId, account.DeviceId, isEnrolled)));
    }

    /// <summary>
    /// Per-device P-256 key stored under a hash of the device id. A stored key must parse with no
    /// trailing bytes and be on P-256. Without one, only enrollment saves the freshly created key,
    /// and a plain login throws. Decoded key bytes are zeroed after use. The caller owns the
    /// returned key, which is disposed here on any failure.
    /// </summary>
    internal ECDsa DeviceLoginKey(string deviceId, bool enrollment)
    {
        var store = new CredentialStore(
            $"TataAnyTLS/v2/DeviceLoginKey/{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)))}");
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var encoded = store.Read();
            if (!string.IsNullOrEmpty(encoded))
            {
                var bytes = Convert.FromBase64String(encoded);
                try
                {
                    ecdsa.ImportPkcs8PrivateKey(bytes, out var read);
                    if (read != bytes.Length || ecdsa.ExportParameters(false).Curve.Oid.Value
                            != ECCurve.NamedCurves.nistP256.Oid.Value)
                        throw new InvalidOperationException("DeviceLoginUnavailable");
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            else if (!enrollment)
                throw new InvalidOperationException("DeviceLoginUnavailable");
            else
            {
                var generated = ecdsa.ExportPkcs8PrivateKey();
                try { store.Save(Convert.ToBase64String(generated)); }
                finally { CryptographicOperations.ZeroMemory(generated); }
            }
            return ecdsa;
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The same public key is written under the user id, and also under the email and account
    /// number when those are not blank.
    /// </summary>
    public void RememberDeviceKey(AuthSession account, string publicKey, string? accountNumber = null)
    {
        new CredentialStore(DeviceCredentialTarget.ForAccount(account.UserId)).Save(publicKey);
        if (!string.IsNullOrWhiteSpace(account.Email))
            new CredentialStore(DeviceCredentialTarget.ForAccount(account.Email)).Save(publicKey);
        if (!string.IsNullOrWhiteSpace(accountNumber))
            new CredentialStore(DeviceCredentialTarget.ForAccount(accountNumber)).Save(publicKey);
    }

    /// <summary>
    /// Accepts only 6 to 19 ASCII digits, so "12345" or "12-3456" are ignored. Does nothing when no
    /// key is stored for the user id.
    /// </summary>
    internal void RememberAccountNumber(AuthSession account, string accountNumber)
    {
        if (accountNumber.Length is < 6 or > 19 || accountNumber.Any(c => !char.IsAsciiDigit(c)))
            return;
        if (new CredentialStore(DeviceCredentialTarget.ForAccount(account.UserId)).Read() is { } publicKey)
            new CredentialStore(DeviceCredentialTarget.ForAccount(accountNumber)).Save(publicKey);
    }

    /// <summary>
    /// Returns the user id only while a non-empty generated password remains.
    /// </summary>
    public string? AutomaticLoginAccount()
    {
        var state = ReadAutomatic();
        return state.GetValueOrDefault("password")?.Length > 0 ? state.GetValueOrDefault("userId") : null;
    }

    public string? GeneratedPassword(string userId)
    {
        var state = ReadAutomatic();
        return state.GetValueOrDefault("userId") == userId ? state.GetValueOrDefault("password") : null;
    }

    /// <summary>
    /// Affects only the matching user. AutomaticLoginAccount returns null afterwards.
    /// </summary>
    public void ForgetGeneratedPassword(string userId)
    {
        var state = ReadAutomatic();
        if (state.GetValueOrDefault("userId") != userId) return;
        state.Remove("password");
        automatic.Save(JsonSerializer.Serialize(state));
    }

    /// <summary>
    /// Lookup order: the automatic account, matched by user id or by email ignoring case; then the
    /// per-account entry; then the legacy entry when the saved session's normalized email matches.
    /// If all miss, a new P-256 key is created, only its public part is stored, and the private key
    /// is discarded.
    /// </summary>
    public string DevicePublicKey(string accountIdentity)
    {
        var state = ReadAutomatic();
        if (state.GetValueOrDefault("userId") == accountIdentity.Trim() ||
            (state.GetValueOrDefault("email") is { Length: > 0 } email &&
             string.Equals(email, accountIdentity.Trim(), StringComparison.OrdinalIgnoreCase)))
            return AutomaticMaterial().PublicKey;
        var store = new CredentialStore(DeviceCredentialTarget.ForAccount(accountIdentity));
        var publicKey = store.Read();
        if (!string.IsNullOrWhiteSpace(publicKey)) return publicKey;
        var saved = Read();
        if (saved is not null && DeviceCredentialTarget.Normalize(saved.Email) == DeviceCredentialTarget.Normalize(accountIdentity))
        {
            var legacyPublicKey = legacyDevice.Read();
            if (!string.IsNullOrWhiteSpace(legacyPublicKey))
                return legacyPublicKey;
        }
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        store.Save(spki);
        return spki;
    }
}
