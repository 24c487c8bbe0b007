/*
 * Abstracts HTTP: reading a URL as text, or saving it to a file while reporting progress through
 * callbacks.
 */
namespace LORDETEC.Civil3D.Common.Managers;

using System.Threading.Tasks;

public interface IHttpDownloader
{
    Task<string> GetStringAsync(string url);

    Task DownloadFileAsync(string url, string destinationPath, System.Action<long, long?> reportProgress);
}
