using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmelix.Core
{
    /// <summary>
    /// Downloads a URL to a file, reporting progress in percent when the size is known.
    /// </summary>
    public class FileDownloader
    {
        private static readonly HttpClient sharedClient = new HttpClient();

        private readonly HttpClient client;

        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Null uses a client shared by all downloads.
        /// </summary>
        public FileDownloader(HttpClient? client)
        {
            this.client = client ?? sharedClient;
        }

        public async Task DownloadFileAsync(string url, string destPath, IProgress<double>? progress)
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, CancellationToken);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;

            using var source = await response.Content.ReadAsStreamAsync(CancellationToken);
            using var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, CancellationToken)) > 0)
            {
                await dest.WriteAsync(buffer.AsMemory(0, read), CancellationToken);
                received += read;
                if (total > 0)
                    progress?.Report(received * 100.0 / total.Value);
            }
            progress?.Report(100);
        }
    }
}
