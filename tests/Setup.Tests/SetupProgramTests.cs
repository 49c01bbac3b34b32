/*
 * Exercises the setup program's payload check and its command-line quoting. Each test builds a zip
 * in memory with a manifest.json that lists SHA-256 hashes of the files. It passes that zip, with
 * an expected hash of the whole archive, to Program.VerifyAndExtract. It then checks that the
 * files land under a fresh temp folder, or that an InvalidDataException carrying a named code is
 * thrown. The constructor creates the folder for each test instance and Dispose deletes it with
 * all its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alrania.AnyTLS.Setup;
using Xunit;

namespace Setup.Tests
{
    public class SetupProgramTests : IDisposable
    {
        /// <summary>
        /// Relative entry paths mapped to their text contents, used as the valid payload and as the
        /// base of every fault case. The extract test expects the forward-slash separators to
        /// become App and Service subfolders.
        /// </summary>
        static readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            ["App/Torvero.AnyTLS.App.dll"] = "client",
            ["Service/Torvero.AnyTLS.Service.exe"] = "service"
        };

        /// <summary>
        /// A unique folder per test instance, so runs never see each other's files.
        /// </summary>
        readonly string destination = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));

        public SetupProgramTests() => Directory.CreateDirectory(destination);

        public void Dispose() => Directory.Delete(destination, true);

        /// <summary>
        /// Gives uppercase hex with no separators: BitConverter yields "AB-01-..." and the dashes
        /// are removed, so bytes {0xAB, 0x01} become "AB01".
        /// </summary>
        static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));

        // A zip of the given entries (no directory entries) whose manifest.json lists the given hashes.
        static byte[] Payload(IDictionary<string, string> entries, IDictionary<string, string> listed)
        {
            // The manifest JSON is built by string joining with no escaping, so test paths and
            // hashes must not contain quotes or backslashes.
            var manifest = "{\"product\":\"SellaNex AnyTLS\",\"environment\":\"Development\",\"target\":\"win-x64\",\"files\":{" +
                string.Join(",", listed.Select(item => "\"" + item.Key + "\":\"" + item.Value + "\"")) + "}}";
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed, and that
                // disposal writes the zip's directory, so ToArray must follow this using block;
                // manifest.json is prepended as the first entry.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    foreach (var entry in entries.Prepend(new KeyValuePair<string, string>("manifest.json", manifest)))
                        using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open())) writer.Write(entry.Value);
                return memory.ToArray();
            }
        }

        void Extract(byte[] payload, string expectedHash) =>
            Program.VerifyAndExtract(new MemoryStream(payload), destination, expectedHash);

        [Fact]
        public void VerifyAndExtractWritesEveryListedFile()
        {
            var payload = Payload(Files, Files.ToDictionary(item => item.Key, item => Hash(item.Value)));
            // The expected hash is taken over the exact archive bytes, so the outer check passes
            // and only the per-file checks are exercised.
            Extract(payload, Hash(payload));
            Assert.Equal("client", File.ReadAllText(Path.Combine(destination, "App", "Torvero.AnyTLS.App.dll")));
            Assert.Equal("service", File.ReadAllText(Path.Combine(destination, "Service", "Torvero.AnyTLS.Service.exe")));
        }

        /// <summary>
        /// Each case breaks one thing: the whole-archive hash, an entry absent from the manifest, a
        /// listed path climbing above the destination, or a listed file absent from the zip; the
        /// exception message must equal the code.
        /// </summary>
        [Theory]
        [InlineData("hash", "PayloadHashMismatch")]
        [InlineData("unlisted", "UnlistedPayloadFile")]
        [InlineData("climbing", "UnsafePayloadPath")]
        [InlineData("missing", "PayloadFileMissing")]
        public void VerifyAndExtractRefusesEachFaultWithItsCode(string fault, string code)
        {
            var entries = new Dictionary<string, string>(Files);
            var listed = Files.ToDictionary(item => item.Key, item => Hash(item.Value));
            if (fault == "unlisted") entries["App/extra.dll"] = "extra";
            // The climbing entry is added to the zip and to the manifest with a correct hash (the
            // assignment happens inside the Hash call), so only its path is at fault.
            if (fault == "climbing") listed["App/../../outside.dll"] = Hash(entries["App/../../outside.dll"] = "outside");
            // Listed with a valid hash but never written into the zip.
            if (fault == "missing") listed["App/Runtime/xray.exe"] = Hash("core");
            var payload = Payload(entries, listed);
            // Only the "hash" case passes a wrong expected hash; the other cases pass the true
            // one, so the refusal must come from the manifest checks.
            var error = Assert.Throws<InvalidDataException>(() => Extract(payload, fault == "hash" ? Hash("other") : Hash(payload)));
            Assert.Equal(code, error.Message);
            // App/../../outside.dll resolves to the destination's parent folder; after any refusal
            // nothing may have been written there.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(destination), "outside.dll")));
        }

        /// <summary>
        /// Cases: the value is wrapped in quotes and inner quotes are escaped, while a run of
        /// backslashes is doubled only before a quote, the closing quote included. So C:\a\ becomes
        /// "C:\a\\" but C:\a b\c keeps its single backslashes.
        /// </summary>
        [Theory]
        [InlineData(@"C:\a\", @"""C:\a\\""")]
        [InlineData(@"say ""hi""", @"""say \""hi\""""")]
        [InlineData(@"C:\a\""b", @"""C:\a\\\""b""")]
        [InlineData(@"C:\a b\c", @"""C:\a b\c""")]
        public void QuoteArgumentDoublesBackslashesOnlyBeforeAQuote(string value, string quoted)
        {
            Assert.Equal(quoted, Program.QuoteArgument(value));
        }
    }
}
