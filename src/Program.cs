/*
 * Reads a JSON release manifest from beside the executable and makes sure a matching,
 * hash-verified runtime is unpacked in a per-user cache. RuntimeInstaller validates the manifest
 * and installs a process-wide certificate check in its constructor. EnsureAsync then holds a lock
 * file while it does the following in order: reuse a cached extraction if it verifies, otherwise
 * take the bundled archive or download it over HTTPS, unpack into a staging directory, verify, and
 * rename into place. Main builds the installer and runs the window with it. LaunchAsync starts the
 * jar with a given Java executable path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Holds one manifest and one cache root; every file path it touches is resolved through SafePath
/// against the manifest's file list.
/// </summary>
internal sealed class RuntimeInstaller {
    private readonly Release release;
    private readonly string root;
    public RuntimeInstaller(Release manifest, string directory) {
        release = manifest;
        root = Path.GetFullPath(directory);
        // Example: a hash beginning "3fa9…" must have a version equal to its first 16 characters,
        // which also names the cache directory. Size must lie in 1 to 2147483648 bytes (2 GiB),
        // and the archive must be a bare file name.
        if (release.schema != 1 || release.platform != "windows-x64"
            || !Environment.Is64BitOperatingSystem
            || release.sha256 == null || release.sha256.Length != 64
            || release.version != release.sha256.Substring(0, 16)
            || release.size <= 0 || release.size > 2147483648L
            || release.files == null || release.files.Length == 0 || release.files.Length > 20000
            || Path.GetFileName(release.archive) != release.archive) {
            throw new InvalidDataException("运行包清单无效，或当前系统不是 Windows x64。");
        }
        // Paths must be unique ignoring case, because Windows file names are case-insensitive. The
        // entrypoint must match a listed path exactly, with case.
        if (release.files.Select(f => f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != release.files.Length
            || !release.files.Any(f => f.path == release.entrypoint)) {
            throw new InvalidDataException("运行包文件目录无效。");
        }
        // Checking every path here makes a bad manifest fail before anything is downloaded or
        // written.
        foreach (var file in release.files) {
            SafePath(root, file.path);
            if (file.size < 0 || file.sha256 == null || file.sha256.Length != 64) throw new InvalidDataException("运行包文件校验信息无效。");
        }
        // Process-wide and not removed. For an HttpWebRequest whose lowercased authority (host,
        // plus port when not the default) has a pin, only the SHA-256 of the certificate's raw
        // bytes decides, whatever the chain errors. Other hosts need a clean policy result.
        ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => {
            var request = sender as HttpWebRequest;
            string pin;
            if (request != null && release.certificate_pins != null
                && release.certificate_pins.TryGetValue(request.RequestUri.Authority.ToLowerInvariant(), out pin)) {
                if (cert == null) return false;
                using (var sha = SHA256.Create())
                    return string.Equals(BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", ""),
                        pin, StringComparison.OrdinalIgnoreCase);
            }
            return errors == SslPolicyErrors.None;
        };
    }

    /// <summary>
    /// Rejects drive or stream colons, backslashes, absolute paths, and "." or ".." segments.
    /// Segments ending in a space or dot are also rejected, since Windows trims those and "a."
    /// would land on "a". The resolved path must then lie strictly inside the directory.
    /// </summary>
    private static string SafePath(string directory, string name) {
        if (string.IsNullOrEmpty(name) || name.Contains(":") || name.Contains("\\") || name.StartsWith("/")
            || name.Split('/').Any(p => p == ".." || p == "." || p.EndsWith(" ") || p.EndsWith("."))) {
            throw new InvalidDataException("运行包包含不安全路径。");
        }
        var result = Path.GetFullPath(Path.Combine(directory, name));
        // Appending the separator keeps "C:\cache\v" from matching a sibling such as
        // "C:\cache\v2".
        if (!result.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("运行包路径超出安装目录。");
        }
        return result;
    }

    /// <summary>
    /// Returns lowercase hex; callers compare with != (ordinal), so manifest hashes must be
    /// lowercase to match.
    /// </summary>
    private static string HashFile(string path) {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Checks existence, exact length, then hash for each listed file; the first mismatch throws
    /// InvalidDataException naming that path.
    /// </summary>
    private void Verify(string directory, CancellationToken cancel) {
        foreach (var record in release.files) {
            cancel.ThrowIfCancellationRequested();
            var file = SafePath(directory, record.path);
            if (!File.Exists(file) || new FileInfo(file).Length != record.size || HashFile(file) != record.sha256)
                throw new InvalidDataException("运行文件缺失或损坏：" + record.path);
        }
    }

    /// <summary>
    /// Walks from the directory up to the drive root. Levels that do not exist yet are skipped, so
    /// it can run before CreateDirectory.
    /// </summary>
    private static void RejectReparsePoints(string directory) {
        for (var item = new DirectoryInfo(directory); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("运行包目录不能使用符号链接或目录联接。");
    }

    /// <summary>
    /// The whole job runs on the thread pool, so progress is invoked from a pool thread with a
    /// message and a percentage from 0 to 100.
    /// </summary>
    public Task<string> EnsureAsync(Action<string, int> progress, CancellationToken cancel) {
        return Task.Run(async delegate {
            Log.Write("checking runtime", "version=" + release.version + "; cache=" + root
                + Environment.NewLine + Log.SystemInformation());
            RejectReparsePoints(root);
            Directory.CreateDirectory(root);
            var lockPath = Path.Combine(root, "install.lock");
            FileStream owner = null;
            // FileShare.None makes the lock exclusive across processes; 60 tries a second apart
            // wait about one minute. The lock file stays and is released when owner is disposed.
            for (var attempt = 0; attempt < 60 && owner == null; attempt++) {
                cancel.ThrowIfCancellationRequested();
                try { owner = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) {
                    progress("正在等待另一个启动器完成准备…", 0);
                }
                if (owner == null) await Task.Delay(1000, cancel);
            }
            if (owner == null) throw new IOException("另一个启动器仍在准备，请稍后重试。");
            using (owner) {
                var extracted = Path.Combine(root, release.version);
                progress("检查运行文件…", 0);
                // A cached version is used only if every file verifies. Only InvalidDataException
                // falls through to reinstall; other errors propagate.
                if (Directory.Exists(extracted)) {
                    RejectReparsePoints(extracted);
                    try {
                        Verify(extracted, cancel);
                        return SafePath(extracted, release.entrypoint);
                    }
                    catch (InvalidDataException ex) {
                        Log.Exception("cached runtime failed verification; reinstalling", ex);
                    }
                }
                var archive = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, release.archive);
                var downloaded = Path.Combine(root, release.version + ".download");
                // A bundled archive beside the executable is preferred when its size and hash
                // match; otherwise it is downloaded to "<version>.download" in the cache root.
                if (!File.Exists(archive) || new FileInfo(archive).Length != release.size
                    || HashFile(archive) != release.sha256) {
                    archive = downloaded;
                    var fetched = false;
                    // URLs are tried in order and the first verified download ends the loop.
                    foreach (var url in release.urls ?? new string[0]) {
                        Uri uri;
                        // This check sits outside the try, so a non-HTTPS URL ends the whole
                        // install instead of moving on to the next URL.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https")
                            throw new InvalidDataException("下载地址必须使用 HTTPS。");
                        try {
                            Log.Write("downloading runtime", "host=" + uri.Authority + "; expected_bytes=" + release.size);
                            progress("下载启动器运行包…", 0);
                            using (var handler = new HttpClientHandler { AllowAutoRedirect = true })
                            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) }) {
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel)) {
                                    response.EnsureSuccessStatusCode();
                                    // RequestMessage carries the final URI after redirects, so
                                    // this catches a redirect from HTTPS to plain HTTP.
                                    if (response.RequestMessage.RequestUri.Scheme != "https")
                                        throw new IOException("下载被重定向到不安全地址。");
                                    // Content-Length is checked early when the server sends it;
                                    // without it, the running total below enforces the limit.
                                    var expected = response.Content.Headers.ContentLength;
                                    if (expected.HasValue && expected.Value != release.size)
                                        throw new InvalidDataException("运行包大小与清单不符。");
                                    using (var source = await response.Content.ReadAsStreamAsync())
                                    using (var output = new FileStream(downloaded, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                        var buffer = new byte[131072];
                                        long total = 0;
                                        int count;
                                        while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) {
                                            total += count;
                                            if (total > release.size) throw new InvalidDataException("下载大小超过清单限制。");
                                            await output.WriteAsync(buffer, 0, count, cancel);
                                            // Download maps to 0–70 percent: 50 MB of a 100 MB
                                            // archive reports 35.
                                            progress("下载启动器运行包…", (int)(total * 70 / release.size));
                                        }
                                    }
                                }
                            }
                            // Re-checks the closed file, so a stream that ended short fails here.
                            if (new FileInfo(downloaded).Length != release.size || HashFile(downloaded) != release.sha256)
                                throw new InvalidDataException("运行包校验失败。");
                            fetched = true;
                            Log.Write("runtime download verified", "bytes=" + new FileInfo(downloaded).Length
                                + "; sha256=" + release.sha256);
                            break;
                        }
                        catch (OperationCanceledException ex) {
                            // Only the caller's token is rethrown. Otherwise the cancellation came
                            // from the 15-minute HttpClient timeout, and the next URL is tried.
                            if (cancel.IsCancellationRequested) throw;
                            Log.Exception("runtime download timed out", ex);
                        }
                        catch (InvalidDataException ex) {
                            Log.Exception("download or runtime verification failed", ex);
                        }
                        catch (IOException ex) { Log.Exception("runtime download failed", ex); }
                        catch (HttpRequestException ex) { Log.Exception("HTTPS request failed", ex); }
                    }
                    if (!fetched) throw new IOException("无法取得运行包。请检查网络，或把配套的 "
                        + release.archive + " 放在本程序旁边后重试。");
                }
                // A unique name keeps leftovers from an aborted run from colliding. The finally
                // block removes the staging directory only if it was not already moved into place.
                var staging = Path.Combine(root, ".staging-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try {
                    progress("校验并安装运行文件…", 75);
                    var expected = release.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
                    using (var zip = ZipFile.OpenRead(archive)) {
                        // Equal counts, a lookup for every entry and no repeats together mean the
                        // archive holds exactly the listed files, once each.
                        if (zip.Entries.Count != expected.Count) throw new InvalidDataException("运行包文件数量不符。");
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var entry in zip.Entries) {
                            cancel.ThrowIfCancellationRequested();
                            FileRecord record;
                            if (!expected.TryGetValue(entry.FullName, out record) || !seen.Add(entry.FullName)
                                || entry.Length != record.size)
                                throw new InvalidDataException("运行包包含未知、重复或大小异常的文件。");
                            // CreateNew fails if a file already exists, which also stops two
                            // entries from landing on one path.
                            var output = SafePath(staging, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(output));
                            using (var source = entry.Open())
                            using (var destination = new FileStream(output, FileMode.CreateNew)) {
                                var buffer = new byte[131072];
                                long total = 0;
                                int n;
                                // entry.Length is only the declared size, so the real decompressed
                                // bytes are capped here as they are read.
                                while ((n = source.Read(buffer, 0, buffer.Length)) > 0) {
                                    cancel.ThrowIfCancellationRequested();
                                    total += n;
                                    if (total > record.size) throw new InvalidDataException("解压大小超出限制。");
                                    destination.Write(buffer, 0, n);
                                }
                            }
                        }
                    }
                    // Full hash check of staging before the cache is touched.
                    Verify(staging, cancel);
                    // A version directory still present here failed verification; it is renamed
                    // aside with a unique suffix rather than deleted.
                    if (Directory.Exists(extracted)) {
                        var damaged = extracted + ".damaged-" + Guid.NewGuid().ToString("N");
                        Directory.Move(extracted, damaged);
                    }
                    // Staging and extracted share the cache root, so this move is a rename on one
                    // volume.
                    Directory.Move(staging, extracted);
                    // The download is removed only after success; on failure it is kept and its
                    // path is logged.
                    if (File.Exists(downloaded)) File.Delete(downloaded);
                    progress("准备完成", 100);
                    return SafePath(extracted, release.entrypoint);
                }
                catch (Exception ex) {
                    Log.Exception("runtime extraction or installation failed", ex);
                    Log.Write("diagnostic files retained", "installer_log="
                        + Log.PathFor(AppDomain.CurrentDomain.BaseDirectory, "Buggcraft-install.log")
                        + Environment.NewLine + "download_cache=" + downloaded
                        + Environment.NewLine + "install_cache=" + root);
                    // The original exception reaches the caller after its diagnostic locations are
                    // logged.
                    throw;
                }
                finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            }
        }, cancel);
    }
}

/// <summary>
/// Entry point: the installer is built before any window, and the window receives it.
/// </summary>
internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        RuntimeInstaller installer;
        try {
            using (var stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime.json"))) {
                // UseSimpleDictionaryFormat lets certificate_pins be a plain JSON object keyed by
                // authority.
                var json = new DataContractJsonSerializer(typeof(Release), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                // The constructor runs inside the try, so manifest validation failures reach the
                // message box below.
                installer = new RuntimeInstaller((Release)json.ReadObject(stream), Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buggcraft", "runtime"));
            }
        } catch (Exception e) {
            // A missing, unreadable or refused manifest ends the program before the window opens.
            Log.Exception("runtime manifest rejected", e);
            MessageBox.Show(e.Message, "Buggcraft", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Application.Run(new InstallWindow(installer));
    }

    /// <summary>
    /// Runs the launcher jar beside the executable on the installed runtime and waits for it to
    /// exit. A non-zero exit code is thrown, so the window shows it with its retry button.
    /// </summary>
    public static async Task LaunchAsync(string java) {
        var directory = AppDomain.CurrentDomain.BaseDirectory;
        // The jar path is quoted so directories with spaces survive. UseShellExecute is false so
        // the Java executable is started directly, with the executable's directory as the working
        // directory.
        var start = new ProcessStartInfo(java, "-jar \"" + Path.Combine(directory, "Buggcraft.jar") + "\"") {
            WorkingDirectory = directory, UseShellExecute = false
        };
        using (var process = Process.Start(start)) {
            // WaitForExit blocks, so it runs on a pool thread and the caller's thread stays free
            // while the launcher runs.
            await Task.Run(() => process.WaitForExit());
            Log.Write("launcher exited", "exit_code=" + process.ExitCode);
            if (process.ExitCode != 0) throw new InvalidOperationException("启动器异常退出，退出代码：" + process.ExitCode + "。");
        }
    }
}
