/*
 * Recognizes and strips the app's own command-line switches, manages a per-user Windows Run entry
 * that starts the running executable (optionally with the minimized switch), and launches
 * executables beside or as the running one, optionally elevated. The startup entry is always
 * written as a string from BuildStartupCommand, and reads only accept the two forms it produces.
 * lastKnownLaunchMinimized keeps the minimized choice so that re-enabling autostart restores it.
 * Exceptions go to ExceptionManager and become a false or null result instead of propagating.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace Ralmelix.Core
{
	public class AppUtil
	{
		/// <summary>
		/// Lets a declined elevation prompt be ignored silently while other launch failures are
		/// still reported.
		/// </summary>
		private const int ERROR_CANCELLED = 1223; //Windows error code: Operation canceled by user

        private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupRegistryValueName = "Ralmelix VPN";

        internal const string LaunchMinimizedArgument = "--minimized";
        internal const string AfterResetArgument = "--after-reset";
        /// <summary>
        /// Starts false and is only updated when the stored command points at this executable, so a
        /// deleted or foreign entry does not erase the remembered choice within this process.
        /// </summary>
        private static bool lastKnownLaunchMinimized;

        /// <summary>
        /// Matching trims and ignores case, so " --MINIMIZED " counts; null elements never match
        /// because arg?.Trim() yields null.
        /// </summary>
        internal static bool HasLaunchMinimizedArgument(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (string arg in args)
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

            foreach (string arg in args)
            {
                if (string.Equals(arg?.Trim(), AfterResetArgument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the remaining arguments, null elements included, in their original order; null
        /// input yields an empty array, so the result is never null.
        /// </summary>
        internal static string[] StripModifierArguments(string[] args)
        {
            if (args == null)
            {
                return Array.Empty<string>();
            }

            var filteredArgs = new System.Collections.Generic.List<string>(args.Length);
            foreach (string arg in args)
            {
                if (string.Equals(arg?.Trim(), LaunchMinimizedArgument, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.Equals(arg?.Trim(), AfterResetArgument, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                filteredArgs.Add(arg);
            }

            return filteredArgs.ToArray();
        }

        /// <summary>
        /// The path is quoted so spaces survive, e.g. C:\Program Files\Ralmelix\Ralmelix.exe becomes
        /// "C:\Program Files\Ralmelix\Ralmelix.exe" --minimized.
        /// </summary>
        internal static string BuildStartupCommand(string appPath, bool launchMinimized = false)
        {
            return "\"" + appPath + "\"" + (launchMinimized ? " " + LaunchMinimizedArgument : string.Empty);
        }

        /// <summary>
        /// Only an exact match of the quoted path, with or without the minimized switch, counts
        /// once outer whitespace and case are ignored; an unquoted path, extra arguments or a null
        /// value all give false.
        /// </summary>
        internal static bool IsStartupCommandForApp(string registeredCommand, string appPath)
        {
            string trimmedCommand = registeredCommand?.Trim();
            return string.Equals(trimmedCommand, BuildStartupCommand(appPath, false), StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmedCommand, BuildStartupCommand(appPath, true), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsStartupCommandMinimized(string registeredCommand, string appPath)
        {
            return string.Equals(registeredCommand?.Trim(), BuildStartupCommand(appPath, true), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAppAutoStartEnabled()
        {
            try
            {
                // A missing Run key opens as null, and the null-conditional read turns that into
                // "not enabled".
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(StartupRegistryPath))
                {
                    string registeredCommand = runKey?.GetValue(StartupRegistryValueName) as string;
                    return IsStartupCommandForApp(registeredCommand, GetAppFilePath());
                }
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
                return false;
            }
        }

        public static bool SetAppAutoStart(bool enabled)
        {
            try
            {
                // Called only to refresh lastKnownLaunchMinimized from the entry before it is
                // overwritten or deleted; after disabling and re-enabling in one process, the
                // minimized switch comes back.
                IsAppLaunchMinimizedEnabled();

                // CreateSubKey opens the key writable and creates it if absent.
                using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(StartupRegistryPath))
                {
                    if (enabled)
                    {
                        runKey.SetValue(StartupRegistryValueName, BuildStartupCommand(GetAppFilePath(), lastKnownLaunchMinimized), RegistryValueKind.String);
                    }
                    else
                    {
                        // Passing false makes deleting an already missing value a no-op instead of
                        // an exception.
                        runKey.DeleteValue(StartupRegistryValueName, false);
                    }
                }

                // Re-reads the registry so success means the stored state matches, not just that
                // no exception was thrown.
                return IsAppAutoStartEnabled() == enabled;
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
                return false;
            }
        }

        public static bool IsAppLaunchMinimizedEnabled()
        {
            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(StartupRegistryPath))
                {
                    string registeredCommand = runKey?.GetValue(StartupRegistryValueName) as string;
                    bool launchMinimized = IsStartupCommandMinimized(registeredCommand, GetAppFilePath());
                    // A missing or foreign entry also yields false from the line above; caching
                    // only on a match keeps that false from overwriting the remembered choice.
                    if (IsStartupCommandForApp(registeredCommand, GetAppFilePath()))
                    {
                        lastKnownLaunchMinimized = launchMinimized;
                    }
                    return launchMinimized;
                }
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
                return false;
            }
        }

        public static bool SetAppLaunchMinimized(bool enabled)
        {
            // The switch lives inside the autostart entry, so with autostart off this returns
            // false without creating one.
            if (!IsAppAutoStartEnabled())
            {
                return false;
            }

            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(StartupRegistryPath))
                {
                    runKey.SetValue(StartupRegistryValueName, BuildStartupCommand(GetAppFilePath(), enabled), RegistryValueKind.String);
                }

                // Verifies by reading the entry back, which also refreshes the cache through
                // IsAppLaunchMinimizedEnabled.
                bool verified = IsAppLaunchMinimizedEnabled() == enabled;
                if (verified)
                {
                    lastKnownLaunchMinimized = enabled;
                }

                return verified;
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
                return false;
            }
        }

        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            // With UAC, a non-elevated process run by an administrator account normally reports
            // false here.
            return (identity != null && (new WindowsPrincipal(identity)).IsInRole(WindowsBuiltInRole.Administrator));
        }

        public static string GetAppFilePath()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        public static string GetAppDirectoryPath()
        {
            return Path.GetDirectoryName(GetAppFilePath());
        }

        //Start EXE file in local directory & hide window
        public static bool ExecuteLocalAppFileInHiddenWindow(string appFileName, string arguments, bool runAsAdmin = false)
        {
            // Disposing only releases this process object; the launched program keeps running, and
            // the result is true only if a Process was returned.
            using (var process = StartLocalAppFileInHiddenWindow(appFileName, arguments, runAsAdmin))
                return process != null;
        }

        //Start EXE file in local directory & hide window
        public static Process StartLocalAppFileInHiddenWindow(string appFileName, string arguments, bool runAsAdmin = false)
        {
            try
            {
                // Resolved against the executable's folder, not the working directory; an absolute
                // appFileName is returned unchanged by Path.Combine.
                var fileName = Path.Combine(GetAppDirectoryPath(), appFileName);
                // Shell execution is required for the "runas" verb to show the elevation prompt.
                var startInfo = new ProcessStartInfo()
                    {
                        FileName = fileName,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden //Run process in hidden window
                    };

                if (runAsAdmin)
                {
                    startInfo.Verb = "runas";
                }

                startInfo.Arguments = arguments;
                // With shell execution, Process.Start may return null when no new process was
                // created, which callers treat as failure.
                return Process.Start(startInfo);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_CANCELLED)
            {
                //Do nothing
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
            }

            // Reached after a declined elevation prompt (not reported) or any other failure
            // (reported).
            return null;
        }

        public static bool IsLocalAppFileExists(string fileName)
        {
            try
            {
                // Any exception from building or checking the path is reported and treated as
                // "file not found".
                return File.Exists(Path.Combine(GetAppDirectoryPath(), fileName));
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
            }

            return false;
        }

        /// <summary>
        /// Relaunches this same executable elevated with the given arguments and returns as soon as
        /// it starts, without waiting for it to exit.
        /// </summary>
        public static bool ExecuteAppCommandWithAdminRights(string arguments)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo()
                    {
                        FileName = GetAppFilePath(),
                        UseShellExecute = true,
                        Verb = "runas",
                        Arguments = arguments
                    });

                if (process != null)
                {
                    return true;
                }
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_CANCELLED)
            {
                //Do nothing
            }
            catch (Exception e)
            {
                ExceptionManager.CaptureException(e);
            }

            return false;
        }
	}
}
