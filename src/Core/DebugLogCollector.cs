using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Ralmelix.Core
{
    // Produces a single text blob with environment details and the
    // condensed GUI and service logs.
    //
    // The blob carries:
    //   * an environment header — OS, GUI version, service version + port,
    //     diagnostic ID, service state, free disk and the log paths;
    //   * the GUI log and the service log, each condensed by LogCondenser.
    //
    // Everything read is local: log files and process state via
    // ServiceController / FileVersionInfo. Any probe failure is recorded
    // in-place as "(unavailable: <why>)" so a single failure never aborts
    // collection.
    public static class DebugLogCollector
    {
        /// <summary>
        /// Caps apply per file: 204,800 characters of tail and 16,384 of startup block. With up to
        /// four log files, the blob can carry roughly 800 KB of tail.
        /// </summary>
        private const int TailCap = 200 * 1024;
        private const int StartupCap = 16 * 1024;

        // Session markers. GUI logs one at startup; the service logs one
        // when its RPC listener comes up.
        private const string GuiStartupMarker = "===== session start";
        private const string ServiceStartupMarker = "starting RPC listener";

        // Windows service name.
        private const string ServiceName = "RalmelixService";

        public static string Collect()
        {
            var sb = new StringBuilder();

            // The service log lives in the app directory.
            var serviceLogDir = AppUtil.GetAppDirectoryPath();
            var serviceLogPath = Path.Combine(serviceLogDir, "ralmelix-service.log");
            var serviceOldLogPath = serviceLogPath + ".old";

            sb.AppendLine("===== ENVIRONMENT =====");
            // The time is written in UTC with the local offset appended, so log timestamps from
            // either clock can be matched.
            sb.AppendLine($"Collected: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC (local offset {LocalOffset()})");
            sb.AppendLine($"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
            sb.AppendLine("Culture: " + CultureInfo.CurrentUICulture.Name);
            sb.AppendLine("Elevated: " + Safe(() => AppUtil.IsAdministrator().ToString()));

            // GUI version read off the app assembly.
            var guiVersion = typeof(App).Assembly.GetName().Version;
            sb.AppendLine($"GUI version: v{guiVersion.Major}.{guiVersion.Minor} build {guiVersion.Build}");

            sb.AppendLine("Diagnostic ID (Sentry user.id): "
                + Safe(() => VPNApp.SettingsManager.UniqueIdentifier));

            // Service liveness / install state, probed explicitly rather than
            // inferred from log contents.
            sb.AppendLine("Service version: "
                + Safe(ReadServiceVersion));

            // Safe returns the probe's value or a placeholder, so this ?? fallback covers only a
            // null result. A missing registry value reports the default port.
            var servicePort = Safe(() =>
            {
                var raw = RegistryHelpers.GetRegistryValue("SOFTWARE\\Ralmelix", "ServicePort");
                return raw?.ToString() ?? "50000 (default)";
            }) ?? "50000 (default)";
            sb.AppendLine($"Service port: {servicePort}");
            // Strips the " (default)" suffix: "50000 (default)" gives port 50000 and "50123" stays
            // 50123. An "(unavailable: …)" placeholder ends up in the URL as it stands.
            sb.AppendLine($"Service URL: http://127.0.0.1:{(servicePort.StartsWith("50000") ? "50000" : servicePort)}");

            sb.AppendLine("Service exe exists: "
                + Safe(() => AppUtil.IsLocalAppFileExists("ralmelix-service.exe").ToString()));
            sb.AppendLine("Service installed: "
                + Safe(IsServiceInstalled));
            sb.AppendLine("Service state: "
                + Safe(ServiceState));

            sb.AppendLine("Free disk (log drive): "
                + Safe(() => FreeDiskMb(serviceLogDir)));

            sb.AppendLine("GUI log:     " + (Logger.LogFilePath ?? "(not initialised)"));
            sb.AppendLine("Service log: " + serviceLogPath);
            sb.AppendLine();

            sb.AppendLine("===== GUI LOG =====");
            // The rotated ".old" file comes before the current one so the output reads oldest to
            // newest. Each file is condensed separately, with its own tail and startup section.
            AppendLogTail(sb, Logger.OldLogFilePath, GuiStartupMarker);
            AppendLogTail(sb, Logger.LogFilePath, GuiStartupMarker);
            sb.AppendLine();

            sb.AppendLine("===== SERVICE LOG =====");
            AppendLogTail(sb, serviceOldLogPath, ServiceStartupMarker);
            AppendLogTail(sb, serviceLogPath, ServiceStartupMarker);

            return sb.ToString();
        }

        // Condense `path` with LogCondenser and append it; reads the file
        // shared so a running writer never makes the read fail.
        private static void AppendLogTail(StringBuilder sb, string? path, string? startupMarker)
        {
            // A missing file is noted in the output instead of failing the whole collection.
            if (path == null || !File.Exists(path))
            {
                sb.AppendLine("(no log found at " + (path ?? "(null)") + ")");
                return;
            }

            try
            {
                // ReadWrite and Delete sharing let the logger keep appending, and rotate or delete
                // the file, while this read holds it open.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs, Encoding.UTF8, false, 4096);
                sb.Append(LogCondenser.Condense(sr, startupMarker, TailCap, StartupCap));
            }
            catch (Exception e)
            {
                sb.AppendLine("(could not read " + path + ": " + e.Message + ")");
            }
        }

        // Run a probe, swallowing any exception into a placeholder so a single
        // failing query never drops the whole environment block.
        private static string? Safe(Func<string> probe)
        {
            try { return probe(); }
            catch (Exception e) { return "(unavailable: " + e.Message + ")"; }
        }

        private static string LocalOffset()
        {
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            // TimeSpan custom formats never print a sign, so it is added by hand: UTC-5 gives
            // "-05:00" and UTC+8 gives "+08:00".
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
        }

        private static string ReadServiceVersion()
        {
            var servicePath = Path.Combine(AppUtil.GetAppDirectoryPath(), "ralmelix-service.exe");
            if (!File.Exists(servicePath)) return "(exe not found)";
            var info = FileVersionInfo.GetVersionInfo(servicePath);
            return !string.IsNullOrEmpty(info.FileVersion) ? info.FileVersion : "(no version info)";
        }

        private static string IsServiceInstalled()
        {
            // The service name match is exact and case-sensitive.
            return ServiceController.GetServices()
                .Any(s => s.ServiceName == ServiceName)
                .ToString();
        }

        private static string ServiceState()
        {
            var sc = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName == ServiceName);
            return sc == null ? "(not installed)" : sc.Status.ToString();
        }

        // Free space on the drive that holds the logs; query by the actual
        // path so an install on another drive is reported correctly.
        private static string FreeDiskMb(string anyPathOnDrive)
        {
            // DriveInfo needs a drive root, so the path is made absolute first. Integer division
            // truncates: 1,572,864,000 bytes gives "1,500 MB", with the group separator taken from
            // the current culture.
            var root = Path.GetPathRoot(Path.GetFullPath(anyPathOnDrive));
            var di = new DriveInfo(root);
            return (di.AvailableFreeSpace / (1024L * 1024)).ToString("N0") + " MB";
        }
    }
}
