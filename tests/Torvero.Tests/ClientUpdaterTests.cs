/*
 * Checks the signature rule OnlineUpdater applies to update manifests. Signed signs the manifest
 * text with the test private key as a DER-encoded ECDSA SHA-256 signature. It wraps the result in
 * a ReleaseView whose own version, notes and URL differ from the manifest's, so the assertions
 * show which source is used.
 */
using System.Security.Cryptography;
using System.Text;
using Torvero.App.Models;
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// Update manifests. The test project's build sets TorveroUpdatePublicKey to the public half of
/// TestKey, as a release build sets its real key.
/// </summary>
public sealed class ClientUpdaterTests
{
    private const string TestKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgED/kXaX+XlHLCjZgiV4r0pE2fyGdZgK8CjVv/UpYN6OhRANCAATdkaGfs7uMGKOFcPh+BrhPSBXahL8SQBnK6z+GisMfBbSZo8F+zbQ77OABQWbNIstf4gKFyQ4UAsjuDltobixd";

    private static ReleaseView Signed(string manifest)
    {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(TestKey), out _);
        var signature = key.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new("9.9.9", "", "unsigned notes", "https://localhost:8443/unsigned.exe", manifest, Convert.ToBase64String(signature));
    }

    private const string Manifest = """{"version":"1.2.3","minimumSupportedVersion":"1.0.0","notes":"n","downloadUrl":"https://localhost:8443/d/Setup.exe","environment":"sandbox","sha256":"00","minimumBuild":5}""";

    [Fact]
    public async Task VerifyAsyncAcceptsOnlyAManifestSignedByTheBuildKey()
    {
        // Version, download URL and minimum build come from the signed manifest, not from the
        // ReleaseView's own fields.
        var manifest = await OnlineUpdater.VerifyAsync(Signed(Manifest), developmentFeatures: true);
        Assert.Equal(("1.2.3", "https://localhost:8443/d/Setup.exe", 5), (manifest.Version, manifest.DownloadUrl, manifest.MinimumBuild));

        async Task Refused(ReleaseView release, bool development = true) =>
            Assert.Equal("UpdateSignatureInvalid", (await Assert.ThrowsAsync<InvalidOperationException>(() => OnlineUpdater.VerifyAsync(release, development))).Message);
        // A changed manifest, a malformed signature, a sandbox manifest on a non-development
        // build, and an http download URL each give UpdateSignatureInvalid.
        await Refused(Signed(Manifest) with { Manifest = Manifest.Replace("1.2.3", "1.2.4") });
        await Refused(Signed(Manifest) with { Signature = "AAAA" });
        await Refused(Signed(Manifest), development: false); // a sandbox release for a production build
        await Refused(Signed(Manifest.Replace("https://localhost", "http://localhost")));
        // A build without an update key verifies nothing, whatever the signature.
        Assert.Throws<InvalidOperationException>(() => OnlineUpdater.Verify(Signed(Manifest), true, ""));
    }
}
