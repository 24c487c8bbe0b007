using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Downloads the update manifest and installers over HTTP with one shared client.
    /// </summary>
    public class HttpClientDownloader : IHttpDownloader
    {
        /// <summary>
        /// One static client serves every instance and download, so connections are reused rather
        /// than opened per call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public Task<string> GetStringAsync(string url)
        {
            return Client.GetStringAsync(url);
        }

        /// <summary>
        /// Streams the body to the file; a failed status throws before the file is created.
        /// </summary>
        public async Task DownloadFileAsync(string url, string destinationPath, Action<long, long?> reportProgress)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory.
            using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // This is null when the server sends no length, and progress then reports the
                // total as unknown.
                long? total = response.Content.Headers.ContentLength;
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // 81920 is the default buffer size of Stream.CopyTo and stays below the large
                    // object heap threshold.
                    var buffer = new byte[81920];
                    long downloaded = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        downloaded += read;
                        // Because of ConfigureAwait(false) this may run off the caller's thread,
                        // so a UI callback must marshal itself.
                        reportProgress?.Invoke(downloaded, total);
                    }
                }
            }
        }
    }
}
