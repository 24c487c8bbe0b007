/*
 * Fetches text or downloads a file, reporting progress as bytes received and a total that may be
 * null.
 */
using System;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Managers
{
    public interface IHttpDownloader
    {
        Task<string> GetStringAsync(string url);
        Task DownloadFileAsync(
            string url,
            string destinationPath,
            Action<long, long?> reportProgress);
    }
}
