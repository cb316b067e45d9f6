using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Ralmelix.Core
{
    /// <summary>
    /// Downloader/stager for the on-demand "Geo" database — exactly one file
    /// (<c>geo-all.mmdb</c>). It merely stages the new file into the data directory.
    /// </summary>
    public static class SmartCountryDatabaseDownloader
    {
        /// <summary>File name of the single (geo) database feeding the Geo tier.</summary>
        public const string GeoAllDatabaseFileName = "geo-all.mmdb";

        /// <summary>
        /// One gate per file name, compared case-insensitively as Windows file names are, so two
        /// downloads of the same file run one after the other. Entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> fileLocks
            = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        private static SemaphoreSlim LockFor(string fileName) =>
            fileLocks.GetOrAdd(fileName, _ => new SemaphoreSlim(1, 1));

        /// <summary>
        /// Downloads <paramref name="url"/> to a temp file (with byte-level progress) and, on
        /// success only, stages it atomically into the data directory as
        /// <paramref name="fileName"/>. Per-file locking serializes concurrent downloads of
        /// the same file. Throws on network/I/O failure; <see cref="OperationCanceledException"/>
        /// when cancelled — the live database is left untouched in both cases.
        /// </summary>
        public static async Task DownloadAndStageAsync(
            string url,
            string fileName,
            IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            SemaphoreSlim gate = LockFor(fileName);
            // Waiting happens before the try, so the finally releases only a gate that was
            // acquired. A cancel during the wait throws without releasing.
            await gate.WaitAsync(cancellationToken);
            string tempFilePath = null;
            try
            {
                // GetTempFileName already creates an empty file. The finally deletes it after
                // success, failure and cancel alike.
                tempFilePath = Path.GetTempFileName();
                Logger.Info($"Database download started: {fileName}");
                var downloader = new FileDownloader(null)
                {
                    CancellationToken = cancellationToken
                };
                await downloader.DownloadFileAsync(url, tempFilePath, progress);
                // Staging runs only after the whole download has finished, so a partial or failed
                // download never reaches the data directory.
                StageFileUnlocked(tempFilePath, fileName);
                Logger.Info($"Database download staged: {fileName}");
            }
            catch (OperationCanceledException)
            {
                Logger.Info($"Database download cancelled: {fileName}");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"Database download failed: {fileName}", ex);
                throw;
            }
            finally
            {
                // tempFilePath is still null if GetTempFileName threw. File.Exists(null) returns
                // false, so nothing is deleted then.
                TryDeleteFile(tempFilePath);
                gate.Release();
            }
        }

        /// <summary>
        /// Walks the exception tree and returns true if any inner cause is a known transient
        /// network condition (DNS flap, socket reset, etc.).
        /// </summary>
        public static bool IsTransientNetworkFailure(Exception ex)
        {
            // Only the InnerException chain is followed. For an AggregateException that is its
            // first inner exception only.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                // Matching is by type, so derived types such as FileNotFoundException under
                // IOException also count.
                if (cur is SocketException
                    || cur is WebException
                    || cur is HttpRequestException
                    || cur is IOException
                    || cur is TimeoutException)
                {
                    return true;
                }
            }
            return false;
        }

        private static void StageFileUnlocked(string sourceFilePath, string fileName)
        {
            string appPath = LocalServiceManager.BuildAppDataFolderPath();
            string destinationPath = Path.Combine(appPath, fileName);
            // The copy goes to a ".new" sibling in the same folder, so the final swap is a rename
            // within one volume instead of a copy from the temp folder.
            string stagedPath = destinationPath + ".new";

            TryDeleteFile(stagedPath);
            File.Copy(sourceFilePath, stagedPath, true);

            if (File.Exists(destinationPath))
            {
                // File.Replace needs the destination to exist, which is why first installs take
                // the Move branch. A null backup name means no backup is kept.
                File.Replace(stagedPath, destinationPath, null);
            }
            else
            {
                File.Move(stagedPath, destinationPath);
            }
        }

        /// <summary>Best-effort file deletion; a failure is logged, never thrown.</summary>
        public static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                // Failures are reported, not rethrown, so cleanup in a finally cannot replace the
                // exception already in flight.
                ExceptionManager.CaptureException(ex);
            }
        }

        // MARK: - Single geo database file

        /// <summary>Absolute path of the locally stored geo database.</summary>
        public static string GeoAllDatabasePath() =>
            Path.Combine(LocalServiceManager.BuildAppDataFolderPath(), GeoAllDatabaseFileName);

        /// <summary>True when the geo database is present on disk.</summary>
        public static bool GeoAllDatabaseExists() => File.Exists(GeoAllDatabasePath());

    }
}
