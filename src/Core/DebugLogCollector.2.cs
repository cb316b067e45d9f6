using Ralmelix;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Ralmelix.Core
{
    /// <summary>
    /// Assembles a single-blob support diagnostic bundle: an environment header plus the
    /// GUI's and the service's previous + current log files, tail-trimmed so the result stays
    /// small enough to paste into a ticket. Pure (no UI); the "Copy Logs" action calls
    /// Collect() and puts the string on the clipboard.
    /// </summary>
    public static class DebugLogCollector
    {
        // Per-file cap (~200 KB) so the total blob stays a manageable size.
        private const int TailCap = 200 * 1024;
        /// <summary>
        /// Must match the Windows service name exactly, because the lookups below compare
        /// ServiceName with ordinal, case-sensitive equality.
        /// </summary>
        private const string ServiceName = "RalmelixService";

        public static string Collect()
        {
            var sb = new StringBuilder();

            // Service log dir: both files live in AppUtil.GetAppDirectoryPath().
            string serviceLogDir = AppUtil.GetAppDirectoryPath();
            string serviceLogPath = Path.Combine(serviceLogDir, "ralmelix-service.log");
            // The ".old" file is emitted before the current one, so each section reads previous
            // log first.
            string serviceLogOldPath = serviceLogPath + ".old";

            sb.AppendLine("===== ENVIRONMENT =====");
            // The timestamp is in UTC with the local offset beside it, so it can be lined up
            // against local-time log lines.
            sb.AppendLine($"Collected: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC (local offset {LocalOffset()})");
            sb.AppendLine($"OS: {System.Environment.OSVersion} ({(System.Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
            sb.AppendLine($"Culture: {System.Globalization.CultureInfo.CurrentUICulture.Name}");
            sb.AppendLine($"Elevated: {Safe(() => AppUtil.IsAdministrator().ToString())}");
            var guiVersion = typeof(App).Assembly.GetName().Version;
            sb.AppendLine($"GUI version: v{guiVersion.Major}.{guiVersion.Minor} build {guiVersion.Build}");
            sb.AppendLine($"Diagnostic ID (Sentry user.id): {Safe(() => VPNApp.SettingsManager.UniqueIdentifier)}");
            sb.AppendLine($"Service version: {Safe(ReadServiceVersion)}");
            // A missing registry value shows as "50000 (default)". A failed read shows Safe's
            // "(unavailable: …)" marker instead, because Safe returns a string rather than null on
            // error.
            var port = Safe(() =>
            {
                object reg = RegistryHelpers.GetRegistryValue("SOFTWARE\\Ralmelix", "ServicePort");
                return reg == null ? "50000 (default)" : reg.ToString();
            }) ?? "50000 (default)";
            sb.AppendLine($"Service port: {port}");
            // Strips the "(default)" suffix; any other value, registry or marker, is inserted
            // unchanged.
            sb.AppendLine($"Service URL: http://127.0.0.1:{(port.StartsWith("50000") ? "50000" : port)}");
            sb.AppendLine($"Service exe exists: {Safe(() => AppUtil.IsLocalAppFileExists("ralmelix-service.exe").ToString())}");
            sb.AppendLine($"Service installed: {Safe(IsServiceInstalled)}");
            sb.AppendLine($"Service state: {Safe(ServiceState)}");
            sb.AppendLine($"Free disk (log drive): {Safe(() => FreeDiskMb(serviceLogDir))}");

            // The Logger paths may be null before logging starts. AppendLogTail turns a null path
            // into a marker line instead of throwing.
            sb.AppendLine($"GUI log:     {Logger.LogFilePath ?? "(not initialised)"}");
            sb.AppendLine($"Service log: {serviceLogPath}");
            sb.AppendLine();

            sb.AppendLine("===== GUI LOG =====");
            AppendLogTail(sb, Logger.OldLogFilePath);
            AppendLogTail(sb, Logger.LogFilePath);
            sb.AppendLine();

            sb.AppendLine("===== SERVICE LOG =====");
            AppendLogTail(sb, serviceLogOldPath);
            AppendLogTail(sb, serviceLogPath);

            return sb.ToString();
        }

        /// <summary>
        /// Appends the last <see cref="TailCap"/> bytes of <paramref name="path"/>, with a
        /// marker indicating whether anything was trimmed and a marker noting if the file is
        /// missing. A trimmed window may cut mid-line; we drop the first partial line so the
        /// resulting blob stays clean. Missing/unreadable files append a one-line marker, never
        /// an exception — a missing log is a normal state (first run, nothing logged yet).
        /// </summary>
        private static void AppendLogTail(StringBuilder sb, string path)
        {
            if (path == null || !File.Exists(path))
            {
                sb.AppendLine($"(no log found at {path ?? "(null)"})");
                return;
            }

            try
            {
                // FileShare.ReadWrite|Delete: read alongside a writer without locking it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long length = fs.Length;
                    // For example, a 500 KB file is read from byte 307,200 (512,000 − 204,800),
                    // while files up to 200 KB are read whole.
                    long start = Math.Max(0, length - TailCap);
                    // Seeking by bytes can land inside a multi-byte UTF-8 character. The discarded
                    // first line removes any such fragment along with the partial line.
                    fs.Seek(start, SeekOrigin.Begin);
                    // leaveOpen leaves disposal to the outer using on the FileStream. BOM
                    // detection is off because the read may start mid-file.
                    using (var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true))
                    {
                        if (start > 0)
                        {
                            sb.AppendLine($"(showing last {TailCap / 1024} KB of {path})");
                            // We may land mid-line. Drop the first partial line so the
                            // tail starts on a real line boundary.
                            reader.ReadLine();
                        }
                        sb.Append(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"(could not read {path}: {ex.Message})");
            }
        }

        /// <summary>
        /// Runs a probe the collector itself shouldn't fail because of (e.g. AppUtil throws
        /// when the install root is unwritable). On failure returns a human-readable marker
        /// rather than propagating, so the user still gets a complete bundle.
        /// </summary>
        private static string Safe(Func<string> probe)
        {
            try { return probe(); }
            catch (Exception ex) { return $"(unavailable: {ex.Message})"; }
        }

        private static string LocalOffset()
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            // The TimeSpan "hh" format drops the sign, so it is added by hand. For example, −5 h
            // gives "-05:00".
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh\\:mm");
        }

        /// <summary>Version of the installed service binary, or a marker if it can't be read.</summary>
        private static string ReadServiceVersion()
        {
            string exe = Path.Combine(AppUtil.GetAppDirectoryPath(), "ralmelix-service.exe");
            if (!File.Exists(exe))
                return "(exe not found)";
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            return string.IsNullOrEmpty(info.FileVersion) ? "(no version info)" : info.FileVersion;
        }

        /// <summary>"True"/"False" for whether the Windows service is installed.</summary>
        private static string IsServiceInstalled()
        {
            // A service that is absent gives "False" rather than an exception.
            bool installed = ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
            return installed.ToString();
        }

        /// <summary>Windows service state (Running/Stopped/...), or "(not installed)".</summary>
        private static string ServiceState()
        {
            var svc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
            return svc == null ? "(not installed)" : svc.Status.ToString();
        }

        /// <summary>Free disk space (MB) on the drive holding the given path.</summary>
        private static string FreeDiskMb(string anyPathOnDrive)
        {
            // GetFullPath runs first so that a relative path still yields a drive root.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(anyPathOnDrive)));
            // Converts bytes to whole MB with thousands separators, e.g. 53,687,091,200 bytes →
            // "51,200 MB".
            return (drive.AvailableFreeSpace / (1024 * 1024)).ToString("N0") + " MB";
        }
    }
}
