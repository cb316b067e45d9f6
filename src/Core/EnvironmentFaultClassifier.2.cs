using System;
using System.IO;

namespace Ralmelix.Core
{
    /// <summary>
    /// Classifies a startup failure as the *user's environment* rather than a defect in this
    /// application (full-disk, corrupt config, broken .NET framework). Such failures are
    /// remediable / opaque framework noise, so capturing them to Sentry has little value.
    ///
    /// Pure logic, no I/O.
    /// </summary>
    public static class EnvironmentFaultClassifier
    {
        // HRESULT_FROM_WIN32(ERROR_HANDLE_DISK_FULL = 39): 0x80070027
        private const int ErrorHandleDiskFull = 39;

        // HRESULT_FROM_WIN32(ERROR_DISK_FULL = 112): 0x80070070
        private const int ErrorDiskFull = 112;

        // Framework assemblies whose failure to load is an environment fault, not our bug.
        private static readonly string[] FrameworkAssemblies = new[]
        {
            "PresentationCore",
            "PresentationFramework",
            "WindowsBase",
            "System.Xaml",
            "UIAutomationProvider",
            "UIAutomationTypes",
        };

        /// <summary>
        /// Walks the exception (and its InnerException chain) and returns true when some link
        /// is an IOException whose HRESULT low 16 bits equal ERROR_HANDLE_DISK_FULL (39) or
        /// ERROR_DISK_FULL (112). The chain walk is required: a disk failure may surface wrapped
        /// (e.g. a TypeInitializationException around a file read).
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            // A null exception yields false.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is IOException)
                {
                    // HRESULT_FROM_WIN32 packs the Win32 code in the low 16 bits.
                    int code = e.HResult & 0xFFFF;
                    // For example, 0x80070070 & 0xFFFF = 0x70 = 112.
                    if (code == ErrorDiskFull || code == ErrorHandleDiskFull)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when some link in the chain is an XmlException — settings/account XML that the
        /// .NET XML reader rejects.
        /// </summary>
        public static bool IsCorruptConfigFile(Exception ex)
        {
            // A match at any depth counts, so an XmlException wrapped in a
            // TypeInitializationException still classifies as a corrupt config.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is System.Xml.XmlException)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for type-load / TypeInitialization / missing-member failures whose message names
        /// one of the known framework assemblies — remediable, not a code defect.
        /// </summary>
        public static bool IsFrameworkTypeLoadFailure(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                // Other exception types in the chain are skipped, but a qualifying exception
                // deeper in the chain still counts.
                if (!(e is TypeLoadException || e is TypeInitializationException ||
                      e is MissingMethodException || e is MissingFieldException))
                    continue;
                var msg = e.Message ?? string.Empty;
                foreach (var asm in FrameworkAssemblies)
                {
                    // A case-insensitive substring search, so a listed name also matches inside
                    // any longer name that contains it.
                    if (msg.IndexOf(asm, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }
    }
}
