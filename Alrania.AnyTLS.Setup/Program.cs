/*
 * Acts as a setup front end that either starts an already installed client or prepares one. Main
 * looks up the installed client through the registry and a Windows service. If none is usable, it
 * runs the setup window with administrator rights, relaunching itself elevated with one flag when
 * needed, and then looks again. InstallAsync extracts the embedded payload into a random staging
 * folder under Program Files, checking a whole-archive SHA-256, a JSON manifest and a hash for
 * each file, runs the extracted Install-Test.ps1 through PowerShell and turns its output lines
 * into progress reports. ZipClientVersion is the one piece of shared state: the lowest installed
 * version FindInstalledClient accepts, and a script argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Alrania.AnyTLS.Setup
{
    internal static class Program
    {
        /// <summary>
        /// Read from the assembly's file version attribute when the class initializes, so a missing
        /// or malformed attribute fails before Main runs.
        /// </summary>
        static readonly Version ZipClientVersion = new Version(typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);

        /// <summary>
        /// Returns 0 on success and 1 on any failure, cancellation or refused elevation.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Membership of the Administrators role on the current token decides whether setup can
            // run here directly or must relaunch itself.
            var elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // Only an argument list of exactly this one flag selects the configuration-only mode
            // that the elevated relaunch below uses; any other arguments take the normal path.
            if (args.SequenceEqual(new[] { "--initialize-connection-service" }))
            {
                return elevated && ConfigureConnectionService() ? 0 : 1;
            }
            try
            {
                // Yields the client executable path, or null when setup is still needed.
                var client = FindInstalledClient();
                if (client == null)
                {
                    if (elevated)
                    {
                        if (!ConfigureConnectionService()) return 1;
                    }
                    else
                    {
                        // Starts this same executable through the shell with the runas verb so
                        // Windows asks for elevation, then blocks until that child ends.
                        var elevation = new ProcessStartInfo(Application.ExecutablePath)
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            Arguments = "--initialize-connection-service",
                            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
                        };
                        using (var configurator = Process.Start(elevation) ?? throw new IOException("InstallerStartFailed"))
                        {
                            configurator.WaitForExit();
                            // The child's exit code carries ConfigureConnectionService's result
                            // from the elevated process back to this one.
                            if (configurator.ExitCode != 0) return 1;
                        }
                    }
                    // A second lookup confirms that configuration produced a usable client; this
                    // message is shown verbatim by the InvalidOperationException handler.
                    client = FindInstalledClient() ??
                        throw new InvalidOperationException("连接服务配置已结束，但未找到对应版本的客户端。请重新解压后重试。");
                }
                // An elevated process only shows a message and exits rather than starting the
                // client itself.
                if (elevated)
                {
                    MessageBox.Show("安装已就绪。请从普通用户桌面的开始菜单打开 kiki加速器。", "kiki加速器");
                    return 0;
                }
                var startInfo = new ProcessStartInfo(client)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(client)
                };
                // Disposing the Process object only releases the handle; the started client keeps
                // running after this process returns 0.
                using (var process = Process.Start(startInfo) ?? throw new IOException("ClientStartFailed")) return 0;
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // This native error code ends with exit code 1 and no message box.
                return 1;
            }
            catch (Exception exception)
            {
                // Messages of InvalidOperationException are written for the user and shown as they
                // are; every other failure gets one generic message.
                MessageBox.Show(exception is InvalidOperationException ? exception.Message : "无法启动 kiki加速器。请确认 ZIP 已全部解压后重试。", "kiki加速器");
                return 1;
            }
        }
        /// <summary>
        /// Runs the setup window as a modal message loop and reports its LaunchReady value once the
        /// window closes.
        /// </summary>
        static bool ConfigureConnectionService()
        {
            using (var window = new SetupWindow(true, null)) { Application.Run(window); return window.LaunchReady; }
        }

        /// <summary>
        /// Returns the GUI path only when the uninstall key reports the Development environment and
        /// a rooted install location, both App files exist, the installed version is not older than
        /// ZipClientVersion, and the service is running.
        /// </summary>
        static string FindInstalledClient()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SellanexAnyTLS"))
            {
                // The null-conditional call makes a missing key behave like a mismatch and return
                // null.
                if (!(key?.GetValue("TorveroEnvironment") as string == "Development" &&
                    key.GetValue("InstallLocation") is string installLocation &&
                    Path.IsPathRooted(installLocation))) return null;
                var directory = Path.Combine(installLocation, "App");
                var clientLibrary = Path.Combine(directory, "Torvero.AnyTLS.App.dll");
                var gui = Path.Combine(directory, "Torvero.AnyTLS.App.exe");
                if (!File.Exists(gui) || !File.Exists(clientLibrary)) return null;
                // The version is taken from the DLL's file version fields, not from the
                // executable.
                var clientVersionInfo = FileVersionInfo.GetVersionInfo(clientLibrary);
                var installedVersion = new Version(
                    clientVersionInfo.FileMajorPart,
                    clientVersionInfo.FileMinorPart,
                    clientVersionInfo.FileBuildPart,
                    clientVersionInfo.FilePrivatePart);
                if (installedVersion < ZipClientVersion) return null;
                try
                {
                    // ServiceController raises InvalidOperationException when the service is
                    // absent, and that is treated like a service that is not running.
                    using (var controller = new ServiceController("TorveroAnyTLS"))
                        if (controller.Status == ServiceControllerStatus.Running) return gui;
                }
                catch (InvalidOperationException)
                {
                }
                // A newer install whose service is not running is not overwritten; the thrown
                // message reaches the user through Main.
                if (installedVersion > ZipClientVersion)
                    throw new InvalidOperationException("此电脑已配置较新的版本。请使用该版本的下载包修复连接服务。");
                return null;
            }
        }

        /// <summary>
        /// Shows progress as (percent, message) pairs: 2 for the payload check, 5 to 55 during
        /// extraction, 55 to 100 from the script. The staging folder is removed in the outer
        /// finally, whatever the outcome.
        /// </summary>
        internal static async Task InstallAsync(
            bool uninstall,
            bool desktopShortcut,
            IProgress<Tuple<int, string>> progress,
            bool startAfterExtraction,
            string portableClient)
        {
            string staging = null;
            try
            {
                // Requires Windows build 10.0.14393 or later on a 64-bit system.
                if (Environment.OSVersion.Version < new Version(10, 0, 14393) || !Environment.Is64BitOperatingSystem)
                    throw new InvalidOperationException("请在 Windows 10 1607 或更新的 64 位系统上运行此安装程序。");
                // A fresh GUID folder name under Program Files gives each run its own empty
                // staging directory.
                staging = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "AlraniaAnyTLS-Setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                // Refuses to go on if the new staging folder turned out to be a reparse point.
                RejectReparsePoint(staging);
                var assembly = typeof(Program).Assembly;
                progress.Report(Tuple.Create(2, "正在校验安装包……"));
                // Runs on a worker thread so the caller's UI thread stays responsive while the
                // payload may be unpacked.
                var payload = await Task.Run(() => OpenPayload(assembly, staging));
                try
                {
                    // Single throws unless exactly one PayloadSha256 metadata entry exists.
                    var digest = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                        .Single(item => item.Key == "PayloadSha256").Value ?? "";
                    // startAfterExtraction is passed as the provisionWintun flag. Extraction
                    // percent maps onto 5 to 55: 40 percent becomes 5 + 40 * 50 / 100 = 25.
                    await Task.Run(() => VerifyAndExtract(
                        payload,
                        staging,
                        digest,
                        percent => progress.Report(Tuple.Create(5 + percent * 50 / 100, "正在解压客户端、连接服务和内核……")),
                        startAfterExtraction));
                    // PowerShell is addressed by its full path under the system folder rather than
                    // found through PATH.
                    var powershell = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.System),
                        "WindowsPowerShell",
                        "v1.0",
                        "powershell.exe");
                    var startInfo = new ProcessStartInfo(powershell)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = staging,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };
                    // Each value is quoted by QuoteArgument and joined with spaces to form one
                    // Windows command line.
                    var arguments = new List<string> { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(staging, "Install-Test.ps1"), "-Uninstall", uninstall ? "1" : "0", "-CreateDesktopShortcut", desktopShortcut ? "1" : "0" };
                    // The version argument is passed only when startAfterExtraction is true, and
                    // the client path only when one was given.
                    if (startAfterExtraction) arguments.AddRange(new[] { "-ZipClientVersion", ZipClientVersion.ToString() });
                    if (portableClient != null) arguments.AddRange(new[] { "-PortableClientPath", portableClient });
                    startInfo.Arguments = string.Join(" ", arguments.Select(QuoteArgument));
                    using (var installer = Process.Start(startInfo) ?? throw new IOException("InstallerStartFailed"))
                    {
                        // Standard error is drained in the background while standard output is
                        // read, so neither pipe can fill up and stall the script.
                        var errors = installer.StandardError.ReadToEndAsync();
                        string failure = null;
                        while (true)
                        {
                            // A null line means standard output has closed, which ends the loop.
                            var line = await installer.StandardOutput.ReadLineAsync();
                            if (line == null) break;
                            if (line.StartsWith("PROGRESS:", StringComparison.Ordinal))
                            {
                                // Splitting into at most three parts keeps colons inside the
                                // message text. "PROGRESS:30:Copying" reports 55, because script
                                // percentages are clamped to 55..100.
                                var fields = line.Split(new[] { ':' }, 3);
                                if (fields.Length == 3 && int.TryParse(fields[1], out int percent))
                                    progress.Report(Tuple.Create(Math.Max(55, Math.Min(100, percent)), fields[2]));
                            }
                            else if (line.StartsWith("INSTALL_ERROR:", StringComparison.Ordinal))
                            {
                                // When the script reports several errors, the last one is kept.
                                failure = line.Substring("INSTALL_ERROR:".Length);
                            }
                        }
                        // Waiting runs on a worker thread so the UI thread stays free; the
                        // finished stderr task is then awaited and its text discarded.
                        await Task.Run(() => installer.WaitForExit());
                        await errors;
                        // A non-zero exit throws the script's own error text, or a default message
                        // for install or uninstall.
                        if (installer.ExitCode != 0)
                            throw new InvalidOperationException(failure ?? (uninstall ? "卸载未完成。请记录本窗口的提示，修复安装后重试。" : "安装未完成。请退出旧客户端后重试；如果仍失败，请记录本窗口的提示。"));
                        progress.Report(Tuple.Create(100, uninstall ? "卸载完成" : "安装完成"));
                    }
                }
                finally { payload.Dispose(); }
            }
            finally { if (staging != null) CleanupStaging(staging); }
        }

        /// <summary>
        /// Returns a stream over the payload ZIP. With no unpacker resource it is the embedded
        /// resource itself; otherwise it is a decompressed file in staging that is deleted when the
        /// returned stream is closed.
        /// </summary>
        static Stream OpenPayload(Assembly assembly, string staging)
        {
            var payload = assembly.GetManifestResourceStream("AnyTLS.Payload.zip") ?? throw new InvalidDataException("PayloadMissing");
            using (var unpacker = assembly.GetManifestResourceStream("AnyTLS.Unpack.exe.gz"))
            {
                // In this case the resource stream is handed over undisposed, and the caller
                // disposes it.
                if (unpacker == null) return payload;
                // ToDictionary throws on duplicate metadata keys, and the lookups below throw when
                // a key is missing.
                var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(value => value.Key, value => value.Value ?? "");
                var basePath = Path.Combine(staging, "payload-" + Guid.NewGuid().ToString("N"));
                var unpackerPath = basePath + ".exe";
                var compressed = basePath + ".zst";
                var decompressed = basePath + ".zip";
                bool keepDecompressed = false;
                try
                {
                    // Checked again just before files are written into staging.
                    RejectReparsePoint(staging);
                    // The resource stream is disposed once copied, because a different stream is
                    // returned in this case.
                    using (payload)
                    {
                        // CreateNew fails if the file already exists, and the copy stops once more
                        // than 512 MiB has been read.
                        using (var destination = new FileStream(compressed, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            CopyLimited(payload, destination, 512L * 1024 * 1024);
                    }
                    // The compressed file is hashed from disk after being written, and both the
                    // compressed payload and the unpacker must match their metadata hashes before
                    // the unpacker is run.
                    using (var input = File.OpenRead(compressed))
                        if (!ComputeHash(input).Equals(metadata["PayloadCompressedSha256"], StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("PayloadHashMismatch");
                    // The unpacker executable is stored gzip-compressed and may be at most 16 MiB
                    // once expanded.
                    using (var source = new GZipStream(unpacker, CompressionMode.Decompress))
                    using (var destination = new FileStream(unpackerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        CopyLimited(source, destination, 16L * 1024 * 1024);
                    using (var input = File.OpenRead(unpackerPath))
                        if (!ComputeHash(input).Equals(metadata["UnpackerSha256"], StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("UnpackerHashMismatch");
                    // The unpacker receives the input path and then the output path, each quoted.
                    var startInfo = new ProcessStartInfo(unpackerPath)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Arguments = QuoteArgument(compressed) + " " + QuoteArgument(decompressed)
                    };
                    using (var process = Process.Start(startInfo) ?? throw new IOException("PayloadDecompressionFailed"))
                    {
                        // After 120 seconds the process is killed and waited on before the timeout
                        // error is thrown.
                        if (!process.WaitForExit(120000))
                        {
                            process.Kill();
                            process.WaitForExit();
                            throw new IOException("PayloadDecompressionTimedOut");
                        }
                        if (process.ExitCode != 0) throw new InvalidDataException("PayloadDecompressionFailed");
                    }
                    // DeleteOnClose makes the decompressed ZIP vanish as soon as the caller
                    // disposes the returned stream.
                    var opened = new FileStream(decompressed, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.DeleteOnClose);
                    // Set only after the file is open, so any earlier failure also deletes the
                    // partial decompressed output.
                    keepDecompressed = true;
                    return opened;
                }
                finally
                {
                    // Temporary files are deleted on success and failure alike; delete errors are
                    // ignored.
                    foreach (var path in keepDecompressed ? new[] { unpackerPath, compressed } : new[] { unpackerPath, compressed, decompressed })
                        try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Copies the whole stream but throws as soon as the running total passes maximum. The
        /// chunk that would overflow is never written, so destination never holds more than maximum
        /// bytes.
        /// </summary>
        static void CopyLimited(Stream source, Stream destination, long maximum)
        {
            var buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // checked turns a long overflow into an OverflowException instead of a wrapped
                // total.
                total = checked(total + read);
                if (total > maximum) throw new InvalidDataException("PayloadTooLarge");
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Deletes the staging tree, but skips it entirely when any Rollback-* subdirectory exists;
        /// every error is swallowed.
        /// </summary>
        internal static void CleanupStaging(string staging)
        {
            try
            {
                if (Directory.EnumerateDirectories(staging, "Rollback-*").Any()) return;
                Directory.Delete(staging, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The shape of manifest.json as read by DataContractJsonSerializer; each property is bound
        /// to the lowercase JSON key named on it.
        /// </summary>
        [DataContract]
        sealed class PayloadManifest
        {
            [DataMember(Name = "product")] public string Product { get; set; }
            [DataMember(Name = "environment")] public string Environment { get; set; }
            [DataMember(Name = "target")] public string Target { get; set; }
            /// <summary>
            /// Maps each relative archive path with forward slashes to its expected SHA-256 hex
            /// digest.
            /// </summary>
            [DataMember(Name = "files")] public Dictionary<string, string> Files { get; set; }
            /// <summary>
            /// Maps each Service/ path to the App/ file whose content is copied there after
            /// extraction.
            /// </summary>
            [DataMember(Name = "sharedServiceFiles")] public Dictionary<string, string> SharedServiceFiles { get; set; }
        }

        /// <summary>
        /// Checks the whole-archive hash, then the manifest and every entry path, size and hash
        /// before and while writing under destination. Shared service files are copied afterwards,
        /// and progress reports the share of entries plus copies done.
        /// </summary>
        internal static void VerifyAndExtract(Stream payload, string destination, string expectedHash, Action<int> progress = null, bool provisionWintun = false)
        {
            // The stream must be seekable because it is hashed, rewound, and read again by
            // ReadExternalAttributes; the expected hash must be exactly 64 hex characters.
            if (!payload.CanSeek || expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit))
                throw new InvalidDataException("PayloadHashInvalid");
            // Hashes from the stream's current position to its end.
            if (!ComputeHash(payload).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("PayloadHashMismatch");
            payload.Position = 0;
            // leaveOpen keeps the payload stream open, so disposing it stays with the caller.
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                // Attributes come back in central directory order and are matched to
                // archive.Entries by position through index.
                int[] attributes = ReadExternalAttributes(payload, archive.Entries.Count);
                var manifestEntry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("ManifestMissing");
                // Decided by the entry's declared uncompressed length, before any of it is read.
                if (manifestEntry.Length > 262144) throw new InvalidDataException("ManifestTooLarge");
                PayloadManifest manifest;
                using (var stream = manifestEntry.Open())
                {
                    try
                    {
                        // UseSimpleDictionaryFormat lets plain JSON objects bind to the dictionary
                        // properties.
                        var serializer = new DataContractJsonSerializer(
                            typeof(PayloadManifest),
                            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                        manifest = (PayloadManifest)serializer.ReadObject(stream);
                    }
                    catch (SerializationException exception)
                    {
                        throw new InvalidDataException("PayloadManifestInvalid", exception);
                    }
                }
                // The product, environment and target strings must match exactly, and a null
                // manifest also fails here.
                if (manifest?.Product != "SellaNex AnyTLS" || manifest.Environment != "Development" || manifest.Target != "win-x64")
                    throw new InvalidDataException("PayloadEditionMismatch");
                if (manifest.Files == null) throw new InvalidDataException("PayloadManifestInvalid");
                Dictionary<string, string> hashes;
                // Copying into a case-insensitive dictionary throws ArgumentException when two
                // listed paths differ only in case, which is reported as an invalid manifest.
                try { hashes = new Dictionary<string, string>(manifest.Files, StringComparer.OrdinalIgnoreCase); }
                catch (ArgumentException exception) { throw new InvalidDataException("PayloadManifestInvalid", exception); }
                // When provisioning, the manifest must still list App/Runtime/wintun.dll with a
                // 64-hex-character hash, even though the archive may not contain that file.
                if (provisionWintun && (!manifest.Files.TryGetValue("App/Runtime/wintun.dll", out string wintunHash) || wintunHash == null ||
                    wintunHash.Length != 64 || !wintunHash.All(Uri.IsHexDigit)))
                    throw new InvalidDataException("WintunManifestInvalid");
                // Each key must be Service/ plus one plain file name, and its value must be App/
                // plus the same name. The App/ file must be listed in Files, the Service/ path
                // must not be, and no key may repeat.
                var sharedFiles = manifest.SharedServiceFiles ?? new Dictionary<string, string>();
                var sharedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var shared in sharedFiles)
                {
                    // A key without the Service/ prefix becomes an empty name, which the
                    // whitespace check rejects.
                    var name = shared.Key.StartsWith("Service/", StringComparison.Ordinal) ? shared.Key.Substring("Service/".Length) : "";
                    if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
                        name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.EndsWith(".", StringComparison.Ordinal) ||
                        name.EndsWith(" ", StringComparison.Ordinal) || shared.Value != "App/" + name ||
                        !hashes.ContainsKey(shared.Value) || hashes.ContainsKey(shared.Key) || !sharedNames.Add(shared.Key))
                        throw new InvalidDataException("UnsafeSharedRuntimePath");
                }
                // Collects extracted entry names case-insensitively, so two entries that differ
                // only in case count as duplicates.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var destinationRoot = Path.GetFullPath(destination);
                // The trailing separator stops a sibling such as C:\Staging2 from passing a prefix
                // check against C:\Staging.
                var destinationPrefix = destinationRoot + Path.DirectorySeparatorChar;
                RejectReparsePoint(destination);
                long totalBytes = 0;
                int index = 0;
                // Shared copies count as progress steps: 8 entries and 2 shared files give a total
                // of 10, so the fifth entry reports 50.
                int packageEntryCount = archive.Entries.Count + sharedFiles.Count;
                foreach (var entry in archive.Entries)
                {
                    var name = entry.FullName;
                    // When provisioning, any entry called wintun.dll, in any folder, is refused.
                    if (provisionWintun && entry.Name.Equals("wintun.dll", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("BundledWintunNotAllowed");
                    // Rejects backslashes, colons, leading slashes, empty or dot segments,
                    // segments ending in a dot or space, Unix symbolic links (file type 0xA000 in
                    // the high 16 bits of the external attributes), and repeated names.
                    if (string.IsNullOrWhiteSpace(name) || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 ||
                        name.StartsWith("/", StringComparison.Ordinal) ||
                        name.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) ||
                        (attributes[index] >> 16 & 0xF000) == 0xA000 || !seen.Add(name))
                    {
                        throw new InvalidDataException("UnsafePayloadPath");
                    }
                    // Limits use declared lengths: 512 MiB per entry and 1 GiB in total, with the
                    // shared copies added later.
                    totalBytes = checked(totalBytes + entry.Length);
                    if (entry.Length > 512L * 1024 * 1024 || totalBytes > 1024L * 1024 * 1024)
                        throw new InvalidDataException("PayloadTooLarge");
                    // The resolved full path must still lie under the destination, a second guard
                    // behind the segment checks.
                    var outputPath = Path.GetFullPath(Path.Combine(destination, name));
                    if (!outputPath.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("UnsafePayloadPath");
                    // manifest.json and SHA256SUMS.txt may be present without a listed hash; any
                    // other entry must be listed.
                    if (name != "manifest.json" && name != "SHA256SUMS.txt" && !hashes.ContainsKey(name))
                        throw new InvalidDataException("UnlistedPayloadFile");
                    var parent = Path.GetDirectoryName(outputPath);
                    Directory.CreateDirectory(parent);
                    // Walks from the entry's folder up to, but not including, the destination
                    // root, which was checked before the loop. With root C:\S the checks cover
                    // C:\S\App\Runtime and C:\S\App.
                    for (var ancestor = parent; ancestor.Length >= destinationPrefix.Length; ancestor = Path.GetDirectoryName(ancestor))
                        RejectReparsePoint(ancestor);
                    using (var source = entry.Open())
                    using (var target = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        source.CopyTo(target);
                    string expected;
                    // The file is hashed as written on disk, so the check covers what actually
                    // landed there.
                    if (hashes.TryGetValue(name, out expected))
                        using (var check = File.OpenRead(outputPath))
                            if (!ComputeHash(check).Equals(expected, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("FileHashMismatch");
                    index++;
                    if (progress != null) progress(index * 100 / packageEntryCount);
                }
                // Every listed file must have been extracted; only the wintun.dll path is exempt,
                // and only when provisioning.
                if (hashes.Keys.Any(name => !seen.Contains(name) && !(provisionWintun && name == "App/Runtime/wintun.dll")))
                    throw new InvalidDataException("PayloadFileMissing");
                foreach (var shared in sharedFiles)
                {
                    // A Service/ path that was also an archive entry is refused, so the copy never
                    // meets a file from the archive.
                    if (seen.Contains(shared.Key)) throw new InvalidDataException("UnsafeSharedRuntimePath");
                    var source = Path.Combine(destination, shared.Value);
                    var target = Path.Combine(destination, shared.Key);
                    RejectReparsePoint(source);
                    // The copied file's real size counts toward the same 1 GiB total as the
                    // extracted entries.
                    totalBytes = checked(totalBytes + new FileInfo(source).Length);
                    if (totalBytes > 1024L * 1024 * 1024) throw new InvalidDataException("PayloadTooLarge");
                    var parent = Path.GetDirectoryName(target);
                    Directory.CreateDirectory(parent);
                    RejectReparsePoint(parent);
                    // File.Copy without overwrite fails if the target already exists.
                    File.Copy(source, target);
                    // The copy is checked against the hash listed for its App/ source.
                    using (var check = File.OpenRead(target))
                        if (!ComputeHash(check).Equals(hashes[shared.Value], StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("FileHashMismatch");
                    index++;
                    if (progress != null) progress(index * 100 / packageEntryCount);
                }
            }
        }

        /// <summary>
        /// Reads the external file attribute of each central directory record straight from the ZIP
        /// bytes. The archive must be single-disk, non-Zip64 and free of gaps, and the stream
        /// position is restored afterwards.
        /// </summary>
        static int[] ReadExternalAttributes(Stream payload, int entryCount)
        {
            const int CentralDirectorySignature = 0x02014B50;
            const int EndOfCentralDirectorySignature = 0x06054B50;
            long originalPosition = payload.Position;
            try
            {
                // 65557 is the 22-byte end-of-central-directory record plus the largest possible
                // 65535-byte comment, the furthest back that record can start.
                int searchLength = (int)Math.Min(payload.Length, 65557);
                payload.Position = payload.Length - searchLength;
                using (var reader = new BinaryReader(payload, Encoding.UTF8, leaveOpen: true))
                {
                    var tail = reader.ReadBytes(searchLength);
                    int eocd = -1;
                    // Searching backwards, the signature is accepted only where its comment-length
                    // field reaches exactly to the end of the file.
                    for (int offset = tail.Length - 22; offset >= 0; offset--)
                    {
                        if (BitConverter.ToUInt32(tail, offset) == EndOfCentralDirectorySignature &&
                            offset + 22 + BitConverter.ToUInt16(tail, offset + 20) == tail.Length)
                        { eocd = offset; break; }
                    }
                    // Disk numbers must be 0 and both entry counts must equal the count ZipArchive
                    // read; 65535 is refused because it is the Zip64 marker value.
                    if (eocd < 0 || BitConverter.ToUInt16(tail, eocd + 4) != 0 || BitConverter.ToUInt16(tail, eocd + 6) != 0 ||
                        BitConverter.ToUInt16(tail, eocd + 8) != entryCount || BitConverter.ToUInt16(tail, eocd + 10) != entryCount ||
                        entryCount == 65535)
                        throw new InvalidDataException("UnsupportedPayloadArchive");
                    uint centralSize = BitConverter.ToUInt32(tail, eocd + 12);
                    uint centralOffset = BitConverter.ToUInt32(tail, eocd + 16);
                    // The central directory must end exactly where the end record begins, so no
                    // data may sit between them.
                    if ((long)centralOffset + centralSize != payload.Length - searchLength + eocd)
                        throw new InvalidDataException("UnsafePayloadArchive");
                    var attributes = new int[entryCount];
                    payload.Position = centralOffset;
                    for (int index = 0; index < entryCount; index++)
                    {
                        // Each header is a 4-byte signature followed by 42 fixed bytes; a short
                        // read or a disk-start field other than 0 is refused.
                        if (reader.ReadUInt32() != CentralDirectorySignature) throw new InvalidDataException("UnsafePayloadArchive");
                        var header = reader.ReadBytes(42);
                        if (header.Length != 42 || BitConverter.ToUInt16(header, 30) != 0)
                            throw new InvalidDataException("UnsafePayloadArchive");
                        // The 4-byte external attribute field sits at offset 34 of the fixed part.
                        attributes[index] = BitConverter.ToInt32(header, 34);
                        // Skips the variable file name, extra field and comment, whose lengths are
                        // at offsets 24, 26 and 28, and must stay inside the central directory.
                        payload.Position += BitConverter.ToUInt16(header, 24) + BitConverter.ToUInt16(header, 26) + BitConverter.ToUInt16(header, 28);
                        if (payload.Position > (long)centralOffset + centralSize) throw new InvalidDataException("UnsafePayloadArchive");
                    }
                    // Every record must be consumed with no bytes left over in the central
                    // directory.
                    if (payload.Position != (long)centralOffset + centralSize) throw new InvalidDataException("UnsafePayloadArchive");
                    return attributes;
                }
            }
            catch (EndOfStreamException exception)
            {
                throw new InvalidDataException("UnsafePayloadArchive", exception);
            }
            finally { payload.Position = originalPosition; }
        }

        /// <summary>
        /// Returns 64 uppercase hex characters, so callers compare case-insensitively; the stream
        /// is read from its current position.
        /// </summary>
        static string ComputeHash(Stream input)
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "");
        }

        /// <summary>
        /// Quotes one value so Windows command-line parsing gives it back unchanged. Backslashes
        /// are doubled only before a quote or the closing quote, so C:\a b\ becomes "C:\a b\\".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            var result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var character in value)
            {
                if (character == '\\') { backslashes++; continue; }
                // Before a literal quote, n backslashes become 2n+1: a\"b gives "a\\\"b", whose
                // three backslashes decode to one backslash and a quote.
                result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                result.Append(character);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// File.GetAttributes throws if the path does not exist, so the path must already exist
        /// when this is called.
        /// </summary>
        static void RejectReparsePoint(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("UnsafeInstallationDirectory");
        }
    }
}
