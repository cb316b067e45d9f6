/*
 * Manages this executable's per-user Windows Run-key entry, whose data is the quoted executable
 * path, optionally followed by the minimized flag. It also recognises and strips the two modifier
 * arguments, checks the current token for the Administrators role, and starts files beside the
 * executable, optionally elevated. The static lastKnownLaunchMinimized is refreshed whenever the
 * Run entry is read and matches this executable. SetAppAutoStart reuses that flag when it rewrites
 * the entry, so turning Run at Startup off and on again keeps the Start Minimized choice. Registry
 * and process failures are passed to ExceptionManager and reported as false or null.
 */
using System;
using System.Security.Principal;

namespace Ralmelix.Core
{
    public class AppUtil
    {
        /// <summary>
        /// Win32 error code for a cancelled operation. It is matched against NativeErrorCode so
        /// that a declined elevation prompt returns null or false without being captured as an
        /// error.
        /// </summary>
        private const int ERROR_CANCELLED = 1223;
        /// <summary>
        /// Opened under CurrentUser, so the entry is per-user and writing it needs no elevation.
        /// </summary>
        private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupRegistryValueName = "Ralmelix VPN";
        internal const string LaunchMinimizedArgument = "--minimized";
        internal const string AfterResetArgument = "--after-reset";
        // Start Minimized is only an option while Run at Startup is enabled. Remember the last known state
        // so quitting Settings without switching Run at Startup back on doesn't lose it.
        private static bool lastKnownLaunchMinimized = false;

        /// <summary>
        /// Entries are trimmed and compared case-insensitively, and null entries never match; for
        /// example "  --MINIMIZED " returns true.
        /// </summary>
        internal static bool HasLaunchMinimizedArgument(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (var arg in args)
            {
                if (string.Equals(arg?.Trim(), LaunchMinimizedArgument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool HasAfterResetArgument(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (var arg in args)
            {
                if (string.Equals(arg?.Trim(), AfterResetArgument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a new array without either modifier, with other entries kept in order and
        /// untrimmed. Null input gives an empty array rather than null; for example ["--minimized",
        /// "x"] becomes ["x"].
        /// </summary>
        internal static string[] StripModifierArguments(string[] args)
        {
            if (args == null)
            {
                return new string[0];
            }

            var filtered = new System.Collections.Generic.List<string>(args.Length);
            foreach (var arg in args)
            {
                if (string.Equals(arg?.Trim(), LaunchMinimizedArgument, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg?.Trim(), AfterResetArgument, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                filtered.Add(arg);
            }

            return filtered.ToArray();
        }

        /// <summary>
        /// Quoting keeps paths with spaces intact; for example C:\Apps\R.exe with true gives
        /// "C:\Apps\R.exe" --minimized, with the path in quotes.
        /// </summary>
        internal static string BuildStartupCommand(string appPath, bool launchMinimized = false)
        {
            return $"\"{appPath}\"{(launchMinimized ? $" {LaunchMinimizedArgument}" : string.Empty)}";
        }

        /// <summary>
        /// Only an exact match of one of the two built forms counts, after trimming and ignoring
        /// case. Extra arguments, an unquoted path or a null value return false, so that entry is
        /// treated as not belonging to this app.
        /// </summary>
        internal static bool IsStartupCommandForApp(string registeredCommand, string appPath)
        {
            var command = registeredCommand?.Trim();
            return string.Equals(command, BuildStartupCommand(appPath, false), StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, BuildStartupCommand(appPath, true), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsStartupCommandMinimized(string registeredCommand, string appPath)
        {
            return string.Equals(registeredCommand?.Trim(), BuildStartupCommand(appPath, true), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing key or value gives a null command, which is reported as disabled.
        /// </summary>
        public static bool IsAppAutoStartEnabled()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRegistryPath))
                {
                    var registeredCommand = key?.GetValue(StartupRegistryValueName) as string;
                    return IsStartupCommandForApp(registeredCommand, GetAppFilePath());
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                return false;
            }
        }

        public static bool SetAppAutoStart(bool enabled)
        {
            try
            {
                // Called only to refresh lastKnownLaunchMinimized from the current entry before it
                // is overwritten or deleted. When enabling over an existing entry, its minimized
                // flag is therefore kept.
                IsAppLaunchMinimizedEnabled();
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupRegistryPath))
                {
                    if (enabled)
                    {
                        // Uses the remembered flag, so an off-then-on cycle restores the minimized
                        // form.
                        key.SetValue(StartupRegistryValueName, BuildStartupCommand(GetAppFilePath(), lastKnownLaunchMinimized), Microsoft.Win32.RegistryValueKind.String);
                    }
                    else
                    {
                        // Passing false means no exception is thrown when the value is already
                        // absent.
                        key.DeleteValue(StartupRegistryValueName, false);
                    }
                }
                // Reads the entry back, so true means the registry now matches the request, not
                // just that the write returned.
                return IsAppAutoStartEnabled() == enabled;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                return false;
            }
        }

        /// <summary>
        /// True only when the entry exactly equals the minimized form of this executable's command.
        /// </summary>
        public static bool IsAppLaunchMinimizedEnabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRegistryPath);
                var registeredCommand = key?.GetValue(StartupRegistryValueName) as string;
                var enabled = IsStartupCommandMinimized(registeredCommand, GetAppFilePath());
                // Keep the last known state in sync with the registry whenever the current command refers to us.
                if (IsStartupCommandForApp(registeredCommand, GetAppFilePath()))
                {
                    lastKnownLaunchMinimized = enabled;
                }
                return enabled;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                return false;
            }
        }

        /// <summary>
        /// Toggles whether Ralmelix launches minimized at startup. Has no effect unless Run at Startup is
        /// enabled (returns false in that case) and only succeeds when Run at Startup remains enabled.
        /// </summary>
        public static bool SetAppLaunchMinimized(bool enabled)
        {
            // Without this executable's entry there is nothing to toggle, so nothing is written.
            if (!IsAppAutoStartEnabled())
            {
                return false;
            }

            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupRegistryPath))
                {
                    key.SetValue(StartupRegistryValueName, BuildStartupCommand(GetAppFilePath(), enabled), Microsoft.Win32.RegistryValueKind.String);
                }
                // The read-back also updates lastKnownLaunchMinimized through
                // IsAppLaunchMinimizedEnabled.
                var applied = IsAppLaunchMinimizedEnabled() == enabled;
                if (applied)
                {
                    lastKnownLaunchMinimized = enabled;
                }
                return applied;
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
                return false;
            }
        }

        /// <summary>
        /// Checks role membership of the current process token only; no registry is involved.
        /// </summary>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            if (identity == null)
            {
                return false;
            }

            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Used both as the command stored in the Run entry and as the base for locating sibling
        /// files.
        /// </summary>
        public static string GetAppFilePath()
        {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.MainModule.FileName;
        }

        public static string GetAppDirectoryPath()
        {
            return System.IO.Path.GetDirectoryName(GetAppFilePath());
        }

        /// <summary>
        /// The Process handle is disposed at once; the result only tells whether a process object
        /// was returned, and nothing waits for the process to exit.
        /// </summary>
        public static bool ExecuteLocalAppFileInHiddenWindow(string appFileName, string arguments, bool runAsAdmin = false)
        {
            using (var process = StartLocalAppFileInHiddenWindow(appFileName, arguments, runAsAdmin))
                return process != null;
        }

        /// <summary>
        /// appFileName is resolved against the executable's directory. UseShellExecute must be true
        /// for the "runas" verb to request elevation. The caller owns and must dispose the returned
        /// Process, which is null on cancellation or any failure.
        /// </summary>
        public static System.Diagnostics.Process StartLocalAppFileInHiddenWindow(string appFileName, string arguments, bool runAsAdmin = false)
        {
            try
            {
                var appPath = System.IO.Path.Combine(GetAppDirectoryPath(), appFileName);
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = appPath,
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                };

                if (runAsAdmin)
                {
                    startInfo.Verb = "runas";
                }

                startInfo.Arguments = arguments;

                // Can also return null when the shell starts no new process, and callers treat
                // that as failure.
                return System.Diagnostics.Process.Start(startInfo);

            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                // user cancel this operation
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }

            return null;
        }

        /// <summary>
        /// Any exception, such as an invalid file name, is captured and reported as false.
        /// </summary>
        public static bool IsLocalAppFileExists(string fileName)
        {
            try
            {
                var appPath = System.IO.Path.Combine(GetAppDirectoryPath(), fileName);
                return System.IO.File.Exists(appPath);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }

            return false;
        }

        /// <summary>
        /// Relaunches this same executable elevated with the given arguments and does not wait for
        /// it. The returned Process is not kept, and false covers both a declined prompt and a
        /// failure to start.
        /// </summary>
        public static bool ExecuteAppCommandWithAdminRights(string arguments)
        {
            try
            {
                var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    CreateNoWindow = false,
                    FileName = GetAppFilePath(),
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = arguments,
                });

                return process != null;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                // user cancel this operation
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }

            return false;
        }
    }
}
