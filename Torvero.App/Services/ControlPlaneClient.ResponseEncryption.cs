using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Torvero.App.Services;

public sealed partial class ControlPlaneClient
{
    internal sealed partial class ResponseEncryption
    {
        /// <summary>A one-time P-256 public key (base64 SPKI): the client's on the request, the server's on its response.</summary>
        internal const string KeyHeader = "X-Torvero-Response-Key";
        internal const string VersionHeader = "X-Torvero-Response-Encryption";
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>
        /// Opens the server's answer to this request. The server answers with the headers
        /// X-Torvero-Response-Encryption: Version and X-Torvero-Response-Key: its own one-time P-256
        /// key, and a body of base64(12-byte nonce ‖ ciphertext ‖ 16-byte tag). The AES-256-GCM key is
        /// HKDF-SHA256(ECDH secret, salt = this request's nonce, info = Version + "\n" + method + " " +
        /// path and query), and the status code is the associated data, so a body encrypted for
        /// another request, another key or another status fails authentication.
        /// An error status that carries no encrypted body yields "" (the status alone then decides);
        /// an empty success body yields "". Anything else unencrypted, tampered, over 16 MiB, or a
        /// second call on the same instance throws ControlPlaneEncryptionError.
        /// </summary>
        internal string Decrypt(HttpRequestMessage request, HttpResponseMessage response, string body)
        {
            if (Interlocked.Exchange(ref consumed, 1) != 0) throw Refused();
            var encrypted = response.Headers.TryGetValues(VersionHeader, out var versions) && versions.SingleOrDefault() == Version;
            if (!encrypted)
                return string.IsNullOrWhiteSpace(body) || !response.IsSuccessStatusCode ? "" : throw Refused();
            byte[]? key = null;
            try
            {
                if (!response.Headers.TryGetValues(KeyHeader, out var keys) || keys.SingleOrDefault() is not { } serverKey) throw Refused();
                var sealedBody = Convert.FromBase64String(body.Trim());
                if (sealedBody.Length < NonceSize + TagSize || sealedBody.Length - NonceSize - TagSize > MaxPlaintext) throw Refused();
                using var peer = ECDiffieHellman.Create();
                var peerKey = Convert.FromBase64String(serverKey);
                peer.ImportSubjectPublicKeyInfo(peerKey, out var read);
                if (read != peerKey.Length || peer.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value) throw Refused();
                var secret = pair.DeriveRawSecretAgreement(peer.PublicKey);
                key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Info(request));
                CryptographicOperations.ZeroMemory(secret);
                var plaintext = new byte[sealedBody.Length - NonceSize - TagSize];
                using var aes = new AesGcm(key, TagSize);
                aes.Decrypt(sealedBody.AsSpan(0, NonceSize), sealedBody.AsSpan(NonceSize, plaintext.Length), sealedBody.AsSpan(sealedBody.Length - TagSize), plaintext, Associated(response.StatusCode));
                return Encoding.UTF8.GetString(plaintext);
            }
            catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException)
            {
                throw new InvalidOperationException("ControlPlaneEncryptionError", error);
            }
            finally
            {
                if (key is not null) CryptographicOperations.ZeroMemory(key);
            }
        }

        internal static byte[] Info(HttpRequestMessage request) =>
            Encoding.UTF8.GetBytes(Version + "\n" + request.Method.Method + " " + request.RequestUri!.PathAndQuery);

        internal static byte[] Associated(HttpStatusCode status) => Encoding.UTF8.GetBytes(((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture));

        private static InvalidOperationException Refused() => new("ControlPlaneEncryptionError");
    }
}
