/*
 * Checks two parts of ControlPlaneClient. ParseAnyTLSBootstrap turns the bootstrap JSON into a
 * connection profile or refuses it with a code. ResponseEncryption puts a one-time key on a
 * request and later decrypts the sealed answer. Seal plays the server: it reads the request's key
 * and salt headers and derives an AES-256-GCM key bound to the method and path. It returns base64
 * of nonce, ciphertext and tag. Open ties a request, its ResponseEncryption and such an answer
 * together, and can alter the body before Decrypt.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>The bootstrap a connection starts from, and the encrypted answers of the control plane.</summary>
public sealed class ClientControlPlaneTests
{
    /// <summary>
    /// A valid anytls answer for node hk-1 with an entitled subscription. Each call returns a fresh
    /// node, so one case's edits never reach another. The triple-dollar raw string lets single
    /// braces stand as JSON while {{{...}}} interpolates.
    /// </summary>
    private static JsonNode Bootstrap() => JsonNode.Parse($$$"""
        {"protocol":"anytls","protocolVersion":2,"nodeId":"hk-1","catalogRevision":7,"credential":"node-secret",
         "endpoint":{"protocol":"anytls","enabled":true,"address":"203.0.113.10","port":443,"serverName":"a1.nodes.tunnelhost.example",
                     "certificatePin":"{{{new string('a', 64)}}}","tlsPins":["sha256/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="]},
         "entitlement":{"allowed":true,"source":"subscription"}}
        """)!;

    /// <summary>
    /// Parses the edited bootstrap and returns whatever exception it throws, so callers can check
    /// its type and message.
    /// </summary>
    private static Exception Refusal(JsonNode bootstrap, string nodeId = "hk-1", bool development = false) =>
        Assert.ThrowsAny<Exception>(() => ControlPlaneClient.ParseAnyTLSBootstrap(JsonDocument.Parse(bootstrap.ToJsonString()).RootElement, nodeId, development));

    [Fact]
    public void ParseAnyTLSBootstrapAcceptsOnlyAnEntitledAnswerForTheRequestedNode()
    {
        var profile = ControlPlaneClient.ParseAnyTLSBootstrap(JsonDocument.Parse(Bootstrap().ToJsonString()).RootElement, "hk-1", false);
        Assert.Equal(("hk-1", "anytls", 443, "node-secret", 7L), (profile.NodeId, profile.Protocol, profile.Port, profile.Credential, profile.CatalogRevision));
        Assert.Single(profile.TlsPins!);

        var denied = Bootstrap();
        // A denial's reason becomes the message; without a reason the message falls back to
        // SubscriptionRequired.
        denied["entitlement"] = JsonNode.Parse("""{"allowed":false,"reason":"TrialExpired"}""");
        Assert.Equal("TrialExpired", Assert.IsType<InvalidOperationException>(Refusal(denied)).Message);
        denied["entitlement"] = JsonNode.Parse("""{"allowed":false}""");
        Assert.Equal("SubscriptionRequired", Refusal(denied).Message);

        // The answer names hk-1 while sg-2 was requested, so it is refused as NodeUnavailable.
        Assert.Equal("NodeUnavailable", Assert.IsType<InvalidDataException>(Refusal(Bootstrap(), "sg-2")).Message);

        // A self-consistent ss answer, with protocol, version and endpoint all changed, is still
        // refused.
        var ss = Bootstrap();
        ss["protocol"] = "ss";
        ss["protocolVersion"] = 1;
        ss["endpoint"]!["protocol"] = "ss";
        Assert.Equal("UnsupportedProtocol", Refusal(ss).Message);
    }

    /// <summary>The server's half of the scheme, written out here from its description; returns the answer and its body.</summary>
    private static (HttpResponseMessage, string) Seal(HttpRequestMessage request, HttpStatusCode status, string plaintext)
    {
        // The server's key pair is on P-256; the second key object only holds the public key
        // imported from the request header.
        using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var client = ECDiffieHellman.Create();
        client.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.Headers.GetValues("X-Torvero-Response-Key").Single()), out _);
        var salt = Convert.FromBase64String(request.Headers.GetValues("X-Torvero-Response-Nonce").Single());
        // The info string binds the key to the scheme label, the method and the path with query,
        // so a different request line derives a different key.
        var info = Encoding.UTF8.GetBytes("p256-hkdf-sha256-aes256gcm-v1\n" + request.Method.Method + " " + request.RequestUri!.PathAndQuery);
        // A 32-byte key is derived from the raw ECDH secret, using the request's nonce header as
        // the HKDF salt.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, server.DeriveRawSecretAgreement(client.PublicKey), 32, salt, info);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plaintext);
        // Layout: a 12-byte nonce, then ciphertext as long as the plaintext, then a 16-byte tag;
        // for "{}" that is 12 + 2 + 16 = 30 bytes.
        var sealedBody = new byte[12 + data.Length + 16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, data, sealedBody.AsSpan(12, data.Length), sealedBody.AsSpan(12 + data.Length), Encoding.UTF8.GetBytes(((int)status).ToString()));
        nonce.CopyTo(sealedBody, 0);
        var response = new HttpResponseMessage(status);
        // The scheme header and the server's public key let the client derive the same key from
        // its private half.
        response.Headers.Add("X-Torvero-Response-Encryption", "p256-hkdf-sha256-aes256gcm-v1");
        response.Headers.Add("X-Torvero-Response-Key", Convert.ToBase64String(server.ExportSubjectPublicKeyInfo()));
        return (response, Convert.ToBase64String(sealedBody));
    }

    /// <summary>
    /// Creates the ResponseEncryption before the answer is made, because Seal reads the key and
    /// nonce headers found on the request.
    /// </summary>
    private static string Open(Func<HttpRequestMessage, (HttpResponseMessage, string)> answer, Func<string, string>? alter = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://localhost:8443/v1/me/subscription");
        using var encryption = new ControlPlaneClient.ResponseEncryption(request);
        var (response, body) = answer(request);
        using (response) return encryption.Decrypt(request, response, alter is null ? body : alter(body));
    }

    [Fact]
    public void ResponseEncryptionOpensOnlyTheAnswerSealedForThisRequest()
    {
        Assert.Equal("""{"status":"active"}""", Open(request => Seal(request, HttpStatusCode.OK, """{"status":"active"}""")));
        // An error the server sealed still reads, so SendAsync maps its code; an unsealed error reads as "" and only its status counts.
        Assert.Equal("""{"error":"AuthRequired"}""", Open(request => Seal(request, HttpStatusCode.Unauthorized, """{"error":"AuthRequired"}""")));
        // An unsealed error answer reads as an empty string whatever its body holds.
        Assert.Equal("", Open(_ => (new HttpResponseMessage(HttpStatusCode.Unauthorized), """{"error":"x"}""")));

        void Refused(Func<HttpRequestMessage, (HttpResponseMessage, string)> answer, Func<string, string>? alter = null) =>
            Assert.Equal("ControlPlaneEncryptionError", Assert.Throws<InvalidOperationException>(() => Open(answer, alter)).Message);
        // An unsealed success answer is refused.
        Refused(_ => (new HttpResponseMessage(HttpStatusCode.OK), """{"status":"active"}"""));
        Refused(request => Seal(request, HttpStatusCode.OK, "{}"), body =>
        {
            var bytes = Convert.FromBase64String(body);
            // In the 30-byte body, offset 20 lies inside the 16-byte tag, so flipping one bit
            // there fails GCM authentication.
            bytes[20] ^= 1;
            return Convert.ToBase64String(bytes);
        });
        // Sealed with the key of a separate ResponseEncryption, so this request's private key
        // derives a different secret.
        Refused(request =>
        {
            // Sealed for another request's key.
            using var other = new HttpRequestMessage(HttpMethod.Get, request.RequestUri);
            using var otherEncryption = new ControlPlaneClient.ResponseEncryption(other);
            return Seal(other, HttpStatusCode.OK, "{}");
        });
        Refused(request =>
        {
            var (response, body) = Seal(request, HttpStatusCode.OK, "{}");
            // Sealed as 200 but delivered as 201, so the associated data no longer matches.
            response.StatusCode = HttpStatusCode.Created;
            return (response, body);
        });
        Refused(request =>
        {
            // The same keys on another request line (POST instead of GET).
            using var post = new HttpRequestMessage(HttpMethod.Post, request.RequestUri);
            // Copying the headers keeps the same public key and salt, so only the method in the
            // HKDF info differs.
            foreach (var header in request.Headers) post.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return Seal(post, HttpStatusCode.OK, "{}");
        });

        using var once = new HttpRequestMessage(HttpMethod.Get, "https://localhost:8443/v1/me/subscription");
        using var encryption = new ControlPlaneClient.ResponseEncryption(once);
        var (answer, sealedBody) = Seal(once, HttpStatusCode.OK, "{}");
        // The first Decrypt succeeds; repeating it with the same objects throws, so each
        // ResponseEncryption opens one answer only.
        encryption.Decrypt(once, answer, sealedBody);
        Assert.Throws<InvalidOperationException>(() => encryption.Decrypt(once, answer, sealedBody));
    }
}
