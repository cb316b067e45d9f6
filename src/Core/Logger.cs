using System;
using System.IO;
using System.Text;

namespace Ralmelix.Core
{
    /// <summary>
    /// The GUI's debug log: a text file in the user's local app data folder, moved to ".old" at
    /// each start, written only while Enabled. Each start begins with a "===== session start" line
    /// (DebugLogCollector cuts the log there).
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();
        private static StreamWriter? writer;

        public static bool Enabled { get; set; } = true;

        public static string? LogFilePath { get; private set; }

        public static string? OldLogFilePath => LogFilePath == null ? null : LogFilePath + ".old";

        public static void Init(string header)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmelix");
            lock (sync)
            {
                try
                {
                    writer?.Dispose();
                    Directory.CreateDirectory(folder);
                    LogFilePath = Path.Combine(folder, "ralmelix-gui.log");
                    if (File.Exists(LogFilePath))
                        File.Copy(LogFilePath, OldLogFilePath!, true);
                    writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Create, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false));
                    writer.WriteLine($"===== session start {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {header}");
                    writer.Flush();
                }
                catch (IOException)
                {
                    writer = null;
                }
            }
        }

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warn(string message) => Write("WARN", message, null);

        public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception? ex)
        {
            if (!Enabled)
                return;

            lock (sync)
            {
                if (writer == null)
                    return;
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}" + (ex == null ? "" : Environment.NewLine + ex));
                writer.Flush();
            }
        }

        public static void Flush()
        {
            lock (sync)
            {
                writer?.Flush();
            }
        }

        /// <summary>
        /// Empties the current log and removes the ".old" one.
        /// </summary>
        public static void Clear()
        {
            lock (sync)
            {
                if (writer == null)
                    return;
                writer.Flush();
                writer.BaseStream.SetLength(0);
                if (File.Exists(OldLogFilePath))
                    File.Delete(OldLogFilePath!);
            }
        }
    }
}
