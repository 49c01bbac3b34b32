/*
 * Tests SessionStore's checkout attempts, its automatic-registration rule and its device keys
 * against the shared stub credential store. xUnit builds a new instance for each test, so the
 * constructor clears the four fixed entries before every test. Accounts get fresh GUID-based ids,
 * so entries keyed by account or identity do not collide between tests.
 */
using System.Security.Cryptography;
using Torvero.App.Models;
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// Runs SessionStore against the credential store in stubs/ (libadvapi32.dll.so beside this assembly). Its entries are
/// shared by the whole test process, as Credential Manager is shared by a user's programs, so each test starts by
/// deleting the fixed entries it reads.
/// </summary>
[Collection("Credential store")]
public sealed class SessionStoreTests
{
    private readonly SessionStore sessions = new();

    public SessionStoreTests()
    {
        // These four targets are the fixed entries the tests read. Leftovers from an earlier test
        // would change keys and flags.
        foreach (var target in new[] { "TataAnyTLS/v2/Auth", "TataAnyTLS/v2/AutomaticAccount", "TataAnyTLS/v2/LastDeviceLogin", "TataAnyTLS/v2/CheckoutAttempt" })
            new CredentialStore(target).Delete();
    }

    [Fact]
    public void ACheckoutKeepsItsKeyForTheSameFingerprintOnly()
    {
        var owner = Account();
        var first = sessions.BeginCheckout(owner, "plan-a");
        // With the same owner and fingerprint, the stored attempt is reused, so the idempotency
        // key repeats.
        Assert.Equal(first.IdempotencyKey, sessions.BeginCheckout(owner, "plan-a").IdempotencyKey);
        var second = sessions.BeginCheckout(owner, "plan-b");
        Assert.NotEqual(first.IdempotencyKey, second.IdempotencyKey);
        // Once an order exists, the attempt is kept whatever the fingerprint.
        sessions.SaveCheckoutAttempt(owner, second with { OrderId = "order-1" });
        // "plan-c" differs from the saved fingerprint, yet the key of the attempt with OrderId
        // "order-1" is returned.
        Assert.Equal(second.IdempotencyKey, sessions.BeginCheckout(owner, "plan-c").IdempotencyKey);
    }

    [Fact]
    public void AutomaticRegistrationIsAllowedOnlyBeforeAnyAccountOrSession()
    {
        var account = Account();
        sessions.AutomaticMaterial();
        Assert.True(sessions.AutomaticRegistrationAllowed);
        sessions.Save(account, updateDeviceIdentity: false);
        Assert.False(sessions.AutomaticRegistrationAllowed);
        sessions.Clear();
        sessions.RememberDeviceLogin(account);
        Assert.False(sessions.AutomaticRegistrationAllowed);
        // Removing only the device-login entry brings the flag back to true, so the flag is
        // derived from the stored entries.
        new CredentialStore("TataAnyTLS/v2/LastDeviceLogin").Delete();
        Assert.True(sessions.AutomaticRegistrationAllowed);
        sessions.RememberAutomaticAccount(account);
        Assert.False(sessions.AutomaticRegistrationAllowed);
        new CredentialStore("TataAnyTLS/v2/AutomaticAccount").Delete();
        // With both entries gone, disabling alone is enough to keep registration off.
        sessions.DisableAutomaticRegistration();
        Assert.False(sessions.AutomaticRegistrationAllowed);
    }

    [Fact]
    public void ADeviceLoginKeyIsMadeOnlyByEnrollment()
    {
        var deviceId = Guid.NewGuid().ToString();
        // Without the enrollment flag, a device with no stored key is refused with
        // "DeviceLoginUnavailable".
        Assert.Equal("DeviceLoginUnavailable", Assert.Throws<InvalidOperationException>(() => sessions.DeviceLoginKey(deviceId, false)).Message);
        using var enrolled = sessions.DeviceLoginKey(deviceId, true);
        using var later = sessions.DeviceLoginKey(deviceId, false);
        // The later load yields the enrolled key pair, compared here by its exported
        // SubjectPublicKeyInfo.
        Assert.Equal(enrolled.ExportSubjectPublicKeyInfo(), later.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void ADevicePublicKeyIgnoresCaseAndSpacing()
    {
        var identity = $"User.{Guid.NewGuid():N}@Example.test";
        var key = sessions.DevicePublicKey(identity);
        // Surrounding spaces and upper case are ignored, so the same identity maps to the same
        // key.
        Assert.Equal(key, sessions.DevicePublicKey($"  {identity.ToUpperInvariant()} "));
        Assert.NotEqual(key, sessions.DevicePublicKey("other." + identity));
    }

    private static AuthSession Account()
    {
        var id = Guid.NewGuid().ToString("N");
        // The empty last argument and the one-hour and thirty-day expiries are the same for every
        // account. Only the GUID-derived user, device and address vary.
        return new("access", DateTimeOffset.UtcNow.AddHours(1), "refresh", DateTimeOffset.UtcNow.AddDays(30), "user-" + id, "device-" + id, id + "@example.test", "");
    }
}
