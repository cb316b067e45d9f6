using System;
using System.IO;
using System.Xml;

namespace Ralmelix.Core
{
    /// <summary>
    /// Classifies exceptions that almost certainly come from the user's environment
    /// (broken/maxed filesystem, corrupted per-user config files) rather than from
    /// application code.
    ///
    /// Only add patterns whose root cause is clearly off in user space; narrow
    /// filters are safer than broad ones, because an over-broad filter suppresses
    /// real app faults.
    /// </summary>
    public static class EnvironmentFaultClassifier
    {
        // Windows Win32 error codes, expressed in HRESULT form (FACILITY_WIN32 | code).
        //   ERROR_DISK_FULL      = 112 → HRESULT 0x80070070
        //   ERROR_HANDLE_DISK_FULL = 39 → HRESULT 0x80070027
        private const int ErrorHandleDiskFull = 39;
        private const int ErrorDiskFull       = 112;

        /// <summary>
        /// True if ex, or any inner exception, is an IO failure caused by a full volume.
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            Exception current = ex;
            // Walks the InnerException chain to its end. A null ex returns false.
            while (current != null)
            {
                if (current is IOException)
                {
                    // The low 16 bits of an HRESULT hold the Win32 code, e.g. 0x80070070 & 0xFFFF
                    // = 0x70 = 112.
                    int win32 = current.HResult & 0xFFFF;
                    if (win32 == ErrorDiskFull || win32 == ErrorHandleDiskFull)
                        return true;
                }
                current = current.InnerException;
            }
            return false;
        }

        /// <summary>
        /// True if ex, or any inner exception, is an XML parse failure, which is how
        /// a corrupted per-user config file (app.config, etc.) manifests at load time.
        /// </summary>
        public static bool IsCorruptConfigFile(Exception ex)
        {
            Exception current = ex;
            while (current != null)
            {
                // Any XmlException in the chain counts. The file that produced it is not
                // inspected.
                if (current is XmlException)
                    return true;
                current = current.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Matched as case-insensitive substrings of the exception message, not against a loaded
        /// assembly's identity.
        /// </summary>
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
        /// True if ex, or any inner exception, is a TypeLoadException /
        /// TypeInitializationException / MissingMethodException / MissingFieldException
        /// whose message references a WPF-family assembly. These almost always come
        /// from corrupt framework assemblies on the user's machine.
        /// </summary>
        public static bool IsFrameworkTypeLoadFailure(Exception ex)
        {
            Exception current = ex;
            while (current != null)
            {
                if (current is TypeLoadException
                    || current is TypeInitializationException
                    || current is MissingMethodException
                    || current is MissingFieldException)
                {
                    // A null Message becomes empty, which matches no name.
                    string haystack = current.Message ?? string.Empty;
                    foreach (string assembly in FrameworkAssemblies)
                    {
                        if (haystack.IndexOf(assembly, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                current = current.InnerException;
            }
            return false;
        }
    }
}
