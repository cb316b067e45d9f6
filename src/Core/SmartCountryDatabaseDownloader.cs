/*
 * Downloads a database file to a temporary path, then copies it beside its final location in the
 * app data folder and swaps it in. Calls for the same file name, compared case-insensitively, run
 * one at a time through a per-name semaphore held across download and staging. The temporary
 * download is deleted and the semaphore released whether the call succeeds, fails or is cancelled.
 * Failures and cancellation are logged and rethrown, and IsTransientNetworkFailure lets callers
 * sort them by exception type.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ralmelix.API;

namespace Ralmelix.Core
{
    /// <summary>
    /// Downloads a database file and moves it into the app data folder through a temporary copy beside the destination.
    /// </summary>
    public static class SmartCountryDatabaseDownloader
    {
        public const string GeoAllDatabaseFileName = "geo-all.mmdb";

        // Per-destination serialisation: concurrent downloads of the same file would interleave
        // Copy()/Replace() on the shared staging file.
        static readonly ConcurrentDictionary<string, SemaphoreSlim> fileLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns one semaphore per file name, created on first use and kept for the life of the
        /// process.
        /// </summary>
        static SemaphoreSlim LockFor(string fileName)
        {
            return fileLocks.GetOrAdd(fileName, _ => new SemaphoreSlim(1, 1));
        }

        public static async Task DownloadAndStageAsync(string url, string fileName, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        {
            var gate = LockFor(fileName);
            // The wait sits outside the try, so a cancelled wait throws without reaching the
            // finally and never releases a semaphore it does not hold.
            await gate.WaitAsync(cancellationToken);

            // The temporary download file is deleted on every path.
            string? tempFilePath = null;
            try
            {
                // Creates an empty file in the user's temp folder that the download then writes
                // into.
                tempFilePath = Path.GetTempFileName();
                Logger.Info($"Database download started: {fileName}");

                var downloader = new FileDownloader(null);
                downloader.CancellationToken = cancellationToken;
                await downloader.DownloadFileAsync(url, tempFilePath, progress);
                // Staging happens while the semaphore is held, so no other call for this name
                // touches the .new file meanwhile.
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
                // The temp file is deleted before the gate is released; errors during deletion are
                // reported but not thrown.
                TryDeleteFile(tempFilePath);
                gate.Release();
            }
        }

        /// <summary>
        /// Whether any exception in the chain indicates an unavailable or intermittent network rather than a real fault.
        /// </summary>
        public static bool IsTransientNetworkFailure(Exception ex)
        {
            // Walks the InnerException chain, so a wrapper around a SocketException still counts.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                // Type checks also match subclasses, so any IOException-derived error counts as
                // transient.
                if (current is SocketException || current is WebException || current is HttpRequestException || current is IOException
                    || current is TimeoutException)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The copy goes to a ".new" file in the same folder, for example geo-all.mmdb.new, so the
        /// final Replace or Move works within one directory.
        /// </summary>
        static void StageFileUnlocked(string sourceFilePath, string fileName)
        {
            var dataDir = LocalServiceManager.BuildAppDataFolderPath();
            var destinationFilePath = Path.Combine(dataDir, fileName);
            var tempDestinationFilePath = destinationFilePath + ".new";

            // Clears a leftover .new file from an earlier interrupted staging.
            TryDeleteFile(tempDestinationFilePath);
            File.Copy(sourceFilePath, tempDestinationFilePath, true);

            // File.Replace requires an existing destination, so a first install uses File.Move
            // instead; no backup copy is kept.
            if (File.Exists(destinationFilePath))
                File.Replace(tempDestinationFilePath, destinationFilePath, null);
            else
                File.Move(tempDestinationFilePath, destinationFilePath);
        }

        public static void TryDeleteFile(string? path)
        {
            try
            {
                // File.Exists returns false for null, so a null path is a no-op.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                ExceptionManager.CaptureException(ex);
            }
        }

        public static string GeoAllDatabasePath()
        {
            return Path.Combine(LocalServiceManager.BuildAppDataFolderPath(), GeoAllDatabaseFileName);
        }

        public static bool GeoAllDatabaseExists()
        {
            return File.Exists(GeoAllDatabasePath());
        }
    }
}
