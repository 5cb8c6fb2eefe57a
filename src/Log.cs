using System;
using System.IO;

/// <summary>
/// The install log beside the executable. Writes are serialised across threads, and nothing here
/// throws: a log that cannot be written is skipped.
/// </summary>
internal static class Log {
    private const string FileName = "Buggcraft-install.log";
    private static readonly object gate = new object();
    public static string DirectoryPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    // Null until SnapshotFailure has copied the log into a failure folder.
    public static string FailureDirectory { get; private set; }

    public static string PathFor(string directory, string name) {
        return Path.Combine(directory, name);
    }

    public static void Write(string title, string details) {
        lock (gate) {
            try {
                File.AppendAllText(PathFor(DirectoryPath, FileName), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {title}"
                    + Environment.NewLine + details + Environment.NewLine);
            } catch (Exception) { }
        }
    }

    public static void Exception(string title, Exception exception) {
        Write(title, exception.ToString());
    }

    public static string SystemInformation() {
        return "os=" + Environment.OSVersion + "; os_64bit=" + Environment.Is64BitOperatingSystem
            + "; process_64bit=" + Environment.Is64BitProcess + "; clr=" + Environment.Version;
    }

    public static void SnapshotFailure() {
        lock (gate) {
            try {
                var directory = Path.Combine(DirectoryPath, "Buggcraft-failure-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                    + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(directory);
                File.Copy(PathFor(DirectoryPath, FileName), PathFor(directory, FileName));
                FailureDirectory = directory;
            } catch (Exception) { }
        }
    }
}
