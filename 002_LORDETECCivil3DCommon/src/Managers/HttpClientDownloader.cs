using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// IHttpDownloader over one shared HttpClient; a file is streamed to disk with progress.
    /// </summary>
    public sealed class HttpClientDownloader : IHttpDownloader
    {
        private static readonly HttpClient Client = new HttpClient();

        public Task<string> GetStringAsync(string url)
        {
            return Client.GetStringAsync(url);
        }

        public async Task DownloadFileAsync(string url, string destinationPath, Action<long, long?> reportProgress)
        {
            using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? totalBytes = response.Content.Headers.ContentLength;
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = File.Create(destinationPath))
                {
                    var buffer = new byte[81920];
                    long downloaded = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        downloaded += read;
                        reportProgress?.Invoke(downloaded, totalBytes);
                    }
                }
            }
        }
    }
}
