/*
 * Tests the launcher in two ways: by running the built Buggcraft.exe under mono, and by calling
 * RuntimeInstaller, InstallWindow and Program directly. The process tests copy the executable into
 * a per-test temp folder, have a Python script from the stubs folder write a package and
 * runtime.json beside it, and point XDG_DATA_HOME (and XDG_CONFIG_HOME, where needed) into temp.
 * The direct tests build zips beside the test assembly with Package and install into Cache under
 * temp. Start and Finish run external tools and fail the test on a nonzero exit, and Pump polls
 * while running the WinForms message loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own temp folder and packages
/// list, and Dispose removes both.
/// </summary>
public sealed class LauncherTests : IDisposable {
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string temp = Path.Combine(Path.GetTempPath(), "buggcraft-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Package writes these zips beside the assembly rather than in temp, so they have to be
    /// deleted one by one.
    /// </summary>
    private readonly List<string> packages = new List<string>();
    private string Cache { get { return Path.Combine(temp, "cache"); } }

    public LauncherTests() { Directory.CreateDirectory(temp); }

    public void Dispose() {
        foreach (var zip in packages) File.Delete(zip);
        Directory.Delete(temp, true);
    }

    [Fact]
    public void ProgramInstallsThePackageBesideItAndLaunchesTheJar() {
        var app = StandIn("app");
        // XDG_DATA_HOME sends the install into temp, which is where the asserts below look.
        var output = Finish(Start("mono", "Buggcraft.exe", app, "XDG_DATA_HOME=" + temp));
        var release = Manifest(app);
        var installed = Path.Combine(temp, "Buggcraft", "runtime", release.version);
        // Every listed file must be on disk with its manifest hash once the program has finished.
        foreach (var file in release.files)
            Assert.Equal(file.sha256, Hash(File.ReadAllBytes(Path.Combine(installed, file.path))));
        // A finished install must leave no staging folders behind.
        Assert.Empty(Directory.GetDirectories(Path.Combine(temp, "Buggcraft", "runtime"), ".staging-*"));
        // The javaw program prints its own arguments, so the output shows the jar it was given.
        Assert.Contains("-jar " + Path.Combine(app, "Buggcraft.jar"), output);
    }

    [Fact]
    public void ProgramShowsARefusedManifestWithoutOpeningTheWindow() {
        var app = StandIn("app");
        // A schema of 2 makes the manifest invalid.
        File.WriteAllText(Path.Combine(app, "runtime.json"), "{\"schema\": 2}");
        using (var program = Start("mono", "Buggcraft.exe", app, "XDG_DATA_HOME=" + temp)) {
            // Log writes beside the running executable, which here is the app folder.
            var log = Path.Combine(app, "Buggcraft-install.log");
            Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("runtime manifest rejected"));
            // The program is still running after logging, so it reports the refusal and waits
            // instead of exiting; the test then kills it.
            Assert.False(program.HasExited);
            program.Kill();
        }
        Assert.False(Directory.Exists(Path.Combine(temp, "Buggcraft")));
    }

    [Fact]
    public void ProgramDownloadsFromTheNextUrlWhenOneFails() {
        // FreePort stops its listener, so nothing accepts on closed and the first URL fails.
        int closed = FreePort(), port = FreePort();
        var app = StandIn("app", $"https://localhost:{closed}/package.zip", $"https://localhost:{port}/package.zip");
        var served = Directory.CreateDirectory(Path.Combine(temp, "served")).FullName;
        // With the zip moved out of the app folder, the program has to download it.
        File.Move(Directory.GetFiles(app, "*.zip").Single(), Path.Combine(served, "package.zip"));
        var config = Certificates();
        // s_server -WWW serves files from its working folder, served; Certificates wrote the key
        // pair one level up, in temp.
        using (var server = Start("openssl", $"s_server -quiet -WWW -accept 127.0.0.1:{port} -cert ../leaf.pem -key ../leaf.key", served)) {
            try {
                // Waits until the server accepts connections before the program starts.
                Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
                // XDG_CONFIG_HOME points Mono at the store where Certificates added the test CA,
                // so the leaf certificate is accepted.
                Finish(Start("mono", "Buggcraft.exe", app, "XDG_DATA_HOME=" + temp, "XDG_CONFIG_HOME=" + config));
            } finally { server.Kill(); }
        }
        var version = Manifest(app).version;
        Assert.True(Directory.Exists(Path.Combine(temp, "Buggcraft", "runtime", version)));
        // A completed download must leave no .download file behind.
        Assert.False(File.Exists(Path.Combine(temp, "Buggcraft", "runtime", version + ".download")));
    }

    [Fact]
    public async Task CachedCopyIsReusedAndReinstalledWhenDamaged() {
        var release = Package("bin/javaw.exe", "lib/modules");
        var zip = Path.Combine(Here, release.archive);
        var bytes = File.ReadAllBytes(zip);
        var java = await Install(release);
        // With the zip gone, the second install can only succeed from the cache, and it must give
        // the same path.
        File.Delete(zip);
        Assert.Equal(java, await Install(release));
        File.WriteAllText(java, "damaged");
        // The zip is put back so that the damaged copy can be reinstalled from it.
        File.WriteAllBytes(zip, bytes);
        Assert.Equal(java, await Install(release));
        Assert.Equal("bin/javaw.exe", File.ReadAllText(java));
        // The damaged copy is expected to be moved aside under a .damaged- suffix rather than
        // deleted.
        var damaged = Directory.GetDirectories(Cache, release.version + ".damaged-*").Single();
        Assert.Equal("damaged", File.ReadAllText(Path.Combine(damaged, "bin", "javaw.exe")));
    }

    [Fact]
    public async Task BadPackageIsRefusedAndNothingIsInstalled() {
        // Each change breaks one file rule: a missing entry, an unlisted entry, a wrong size or a
        // wrong hash.
        foreach (var change in new Action<Release>[] {
            r => r.files = r.files.Take(1).ToArray(),
            r => r.files[1].path = "lib/unlisted",
            r => r.files[1].size++,
            r => r.files[1].sha256 = new string('0', 64),
        }) {
            var release = Package("bin/javaw.exe", "lib/modules");
            change(release);
            await Assert.ThrowsAsync<InvalidDataException>(() => Install(release));
            // After a refusal, only the lock file may remain in the cache.
            Assert.Equal(new[] { Path.Combine(Cache, "install.lock") }, Directory.GetFileSystemEntries(Cache));
        }
        var insecure = Package("bin/javaw.exe");
        insecure.archive = "missing.zip";
        // The archive is missing, so a download is needed, and a single http URL is enough for a
        // refusal even though an https one follows.
        insecure.urls = new[] { "http://localhost/package.zip", "https://localhost/package.zip" };
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Install(insecure));
        Assert.Equal("下载地址必须使用 HTTPS。", error.Message);
    }

    [Fact]
    public async Task LauncherExitCodeIsShownAsAnError() {
        var app = StandIn("app");
        // The entrypoint is taken from the app's package, and the test expects its exit code of 1
        // to appear in the error message.
        ZipFile.ExtractToDirectory(Directory.GetFiles(app, "*.zip").Single(), Path.Combine(temp, "runtime"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Program.LaunchAsync(Path.Combine(temp, "runtime", "bin", "javaw.exe")));
        Assert.Contains("退出代码：1", error.Message);
    }

    [Fact]
    public void FailureWindowShowsTheMessageAndFailureFolderAndRetries() {
        var release = Package("bin/javaw.exe");
        var zip = Path.Combine(Here, release.archive);
        var bytes = File.ReadAllBytes(zip);
        // With the zip deleted and no URLs in the manifest, the first attempt can only fail.
        File.Delete(zip);
        using (var window = new InstallWindow(new RuntimeInstaller(release, Cache))) {
            // The last label is taken as the status line and the only button as retry.
            var status = window.Controls.OfType<Label>().Last();
            var retry = window.Controls.OfType<Button>().Single();
            window.Show();
            Pump(() => retry.Visible);
            Assert.Contains("无法取得运行包", status.Text);
            // The status text must name the folder that Log.SnapshotFailure copied the log into.
            Assert.Contains(Log.FailureDirectory, status.Text);
            Assert.Contains("installation failed", File.ReadAllText(Path.Combine(Log.FailureDirectory, "Buggcraft-install.log")));
            File.WriteAllBytes(zip, bytes);
            retry.PerformClick();
            // After the zip is restored, a retry has to install the version folder.
            Pump(() => retry.Visible && Directory.Exists(Path.Combine(Cache, release.version)));
        }
    }

    [Fact]
    public async Task SecondInstallWaitsForTheLockAndSaysSo() {
        var release = Package("bin/javaw.exe");
        var messages = new ConcurrentQueue<string>();
        Task<string> install;
        // FileShare.None holds install.lock exclusively, so the install must wait; after 1500 ms
        // it should still be pending.
        using (Lock()) {
            install = Install(release, (text, value) => messages.Enqueue(text));
            await Task.Delay(1500);
            Assert.False(install.IsCompleted);
        }
        // Disposing the stream releases the lock, and the install then completes.
        await install;
        Assert.Contains("正在等待另一个启动器完成准备…", messages);
    }

    [Fact]
    public async Task CancellingEndsTheInstallWithAnOperationCanceledException() {
        var release = Package("bin/javaw.exe");
        using (var cancel = new CancellationTokenSource())
        using (Lock()) {
            // The install is blocked on the lock while the token is cancelled, so the cancellation
            // must break that wait.
            var install = Install(release, cancel: cancel.Token);
            await Task.Delay(500);
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        }
    }

    [Fact]
    public void ManifestIsRefusedUnlessEveryRuleHolds() {
        // Each change breaks one manifest rule: the schema, a version other than Package's hash
        // prefix, a zero size, a path equal to the entrypoint when case is ignored, and an
        // entrypoint that is not listed.
        var changes = new List<Action<Release>> {
            r => r.schema = 2,
            r => r.version = new string('0', 16),
            r => r.size = 0,
            r => r.files[1].path = "BIN/JAVAW.EXE",
            r => r.entrypoint = "bin/java.exe",
        };
        // Path shapes that must be refused: parent step, dot segment, trailing dot, trailing
        // space, drive prefix, backslash and a rooted path.
        foreach (var path in new[] { "../x", "a/./b", "dir./x", "x ", "C:x", "a\\b", "/x" })
            changes.Add(r => r.files[1].path = path);
        foreach (var change in changes) {
            var release = Package("bin/javaw.exe", "lib/modules");
            change(release);
            // Validation happens in the constructor, before any install.
            Assert.Throws<InvalidDataException>(() => new RuntimeInstaller(release, Cache));
        }
    }

    [Fact]
    public void CertificatePinDecidesForPinnedHostsAndChainForOthers() {
        Certificates();
        var leaf = new X509Certificate2(Path.Combine(temp, "leaf.pem"));
        var authority = new X509Certificate2(Path.Combine(temp, "ca.pem"));
        var release = Package("bin/javaw.exe");
        // The pin is keyed by the lowercase host:port and holds the hex hash of the leaf's raw
        // certificate.
        release.certificate_pins = new Dictionary<string, string> { { "localhost:8443", Hash(leaf.GetRawCertData()) } };
        // Constructing the installer is expected to set ServicePointManager's validation callback,
        // which is read next.
        new RuntimeInstaller(release, Cache);
        var check = ServicePointManager.ServerCertificateValidationCallback;
        // The mixed-case host must still match the lowercase pin key.
        var pinned = WebRequest.Create("https://LocalHost:8443/package.zip");
        var other = WebRequest.Create("https://localhost:9443/package.zip");
        // For a pinned host only the hash counts: the leaf passes despite chain errors, and the CA
        // fails with no errors; other hosts follow the policy errors.
        Assert.True(check(pinned, leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(check(pinned, authority, null, SslPolicyErrors.None));
        Assert.True(check(other, leaf, null, SslPolicyErrors.None));
        Assert.False(check(other, leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }

    private Task<string> Install(Release release, Action<string, int> progress = null, CancellationToken cancel = default(CancellationToken)) {
        // Progress defaults to a callback that does nothing.
        return new RuntimeInstaller(release, Cache).EnsureAsync(progress ?? ((text, value) => { }), cancel);
    }

    private FileStream Lock() {
        Directory.CreateDirectory(Cache);
        return new FileStream(Path.Combine(Cache, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Writes a zip beside the test assembly, where RuntimeInstaller looks for the package, with
    /// each path holding its own name, and returns the manifest that fits it.
    /// </summary>
    private Release Package(params string[] paths) {
        // A GUID name keeps each test's zips apart; they are tracked so Dispose can delete them.
        var zip = Path.Combine(Here, Guid.NewGuid().ToString("N") + ".zip");
        packages.Add(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var path in paths)
                using (var writer = new StreamWriter(archive.CreateEntry(path).Open())) writer.Write(path);
        // The version is the first 16 hex characters of the zip's hash, so it changes whenever the
        // content does.
        var sha256 = Hash(File.ReadAllBytes(zip));
        return new Release {
            schema = 1, platform = "windows-x64", sha256 = sha256, version = sha256.Substring(0, 16),
            size = new FileInfo(zip).Length, archive = Path.GetFileName(zip), entrypoint = paths[0],
            files = paths.Select(p => new FileRecord { path = p, size = p.Length, sha256 = Hash(Encoding.UTF8.GetBytes(p)) }).ToArray()
        };
    }

    /// <summary>
    /// A folder with the built Buggcraft.exe and what stubs/make-package.py puts beside it.
    /// </summary>
    private string StandIn(string name, params string[] urls) {
        var app = Directory.CreateDirectory(Path.Combine(temp, name)).FullName;
        File.Copy(Path.Combine(Here, "Buggcraft.exe"), Path.Combine(app, "Buggcraft.exe"));
        var root = Here;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        Finish(Start("python3", $"\"{Path.Combine(root, "stubs", "make-package.py")}\" \"{app}\" {string.Join(" ", urls)}", app));
        return app;
    }

    private static Release Manifest(string app) {
        using (var stream = File.OpenRead(Path.Combine(app, "runtime.json")))
            return (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(stream);
    }

    /// <summary>
    /// A throwaway CA and a certificate for localhost signed by it, with the CA trusted by Mono in a
    /// throwaway XDG_CONFIG_HOME, which is returned.
    /// </summary>
    private string Certificates() {
        var config = Path.Combine(temp, "config");
        // A one-day self-signed CA is made first, since the next command signs the leaf with it.
        Finish(Start("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 1 -subj /CN=Test-CA", temp));
        Finish(Start("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.pem -days 1 -subj /CN=localhost"
            + " -addext subjectAltName=DNS:localhost -CA ca.pem -CAkey ca.key", temp));
        // cert-sync --user adds the CA to the user store found under the given XDG_CONFIG_HOME.
        Finish(Start("cert-sync", "--user ca.pem", temp, "XDG_CONFIG_HOME=" + config));
        return config;
    }

    private static int FreePort() {
        // Port 0 lets the system pick a free loopback port, which is released again before it is
        // returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process Start(string file, string arguments, string directory, params string[] environment) {
        var start = new ProcessStartInfo(file, arguments) {
            WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The key is the text before the first '=' and the value is everything after it, so values
        // that contain '=' stay whole.
        foreach (var pair in environment) start.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
        return Process.Start(start);
    }

    private static string Finish(Process process) {
        using (process) {
            // Stderr is read asynchronously while stdout is read to its end, so a full pipe cannot
            // block the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            // On a nonzero exit, the combined output becomes the failure message.
            Assert.True(process.ExitCode == 0, output);
            return output;
        }
    }

    /// <summary>
    /// Runs the window's message loop until the condition holds, for at most 60 seconds.
    /// </summary>
    private static void Pump(Func<bool> condition) {
        var until = DateTime.Now.AddSeconds(60);
        while (!condition()) {
            Assert.True(DateTime.Now < until, "timed out");
            // DoEvents lets the window and its handlers run between polls.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static string Hash(byte[] data) {
        // Gives lowercase hex without dashes, the same form the manifest uses.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
