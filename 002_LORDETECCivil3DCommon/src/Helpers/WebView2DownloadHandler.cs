/*
 * Intercepts WebView2 downloads and decides where each one is saved, then reports the outcome to
 * the log and the AutoCAD command line. For absolute http(s) URIs, WebView2's own transfer is
 * cancelled and a save dialog is queued on the WebView dispatcher. The file is then fetched on the
 * thread pool with a shared HttpClient, sending the WebView2 session cookies. Any other download
 * is kept by WebView2: the path is chosen synchronously on the dispatcher and the operation's
 * state changes are followed until it completes or is interrupted. Attach must be given the
 * initialized CoreWebView2 before any download is handled, and Detach removes the handler.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Forms = System.Windows.Forms;

namespace LORDETEC.Civil3D.Common.Helpers;

internal sealed class WebView2DownloadHandler
{
    private readonly WebView2 _webView;
    /// <summary>
    /// Captured once at construction so that work raised on WebView2 event threads or on the thread
    /// pool can be marshalled back to the thread that owns the WebView control.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Shared by every instance and never disposed. UseCookies is off, so the handler keeps no
    /// cookie container and the Cookie header added to each request is sent as given.
    /// </summary>
    private static readonly HttpClient ManagedDownloadClient = new HttpClient(new HttpClientHandler { UseCookies = false });

    public WebView2DownloadHandler(WebView2 webView)
    {
        _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        _dispatcher = webView.Dispatcher;
    }

    /// <summary>
    /// A null core, as before WebView2 initialization, leaves nothing subscribed. Calling Attach
    /// twice subscribes twice, so each download would be handled twice.
    /// </summary>
    public void Attach(CoreWebView2? coreWebView2)
    {
        if (coreWebView2 == null)
        {
            return;
        }

        coreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
    }

    public void Detach(CoreWebView2? coreWebView2)
    {
        if (coreWebView2 == null)
        {
            return;
        }

        coreWebView2.DownloadStarting -= CoreWebView2_DownloadStarting;
    }

    // http(s) downloads are cancelled in WebView2 and fetched by the managed downloader once the
    // user has picked a save path; any other download keeps WebView2's own result-path workflow,
    // with the save path chosen on the dispatcher thread.
    private void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Declared outside the try so that the finally block can complete the deferral on every
        // path, including the early returns and the caught exceptions.
        CoreWebView2Deferral? deferral = null;
        try
        {
            // The deferral keeps WebView2 waiting on this handler's choices until Complete is
            // called, which allows the blocking dialog further down.
            deferral = e.GetDeferral();
            // Handled suppresses WebView2's built-in download UI for every download, whichever
            // path is taken below.
            e.Handled = true;
            var suggestedFileName = GetSuggestedFileName(e);
            var downloadUri = GetDownloadUri(e);

            if (CanUseManagedDownload(downloadUri))
            {
                // Cancelling first stops WebView2 from also downloading. The prompt is only
                // queued, so the handler returns and completes the deferral without waiting for
                // the dialog.
                e.Cancel = true;
                QueuePromptedManagedDownload(downloadUri!, suggestedFileName);
                WebView2InitLogger.Instance.LogMessage(
                    $"Download prompt handed off to managed downloader: {suggestedFileName}", null);
                return;
            }

            string? destinationPath = null;
            // Invoke blocks until the dialog closes, and destinationPath is assigned inside the
            // lambda before it is read below.
            _dispatcher.Invoke(() =>
            {
                destinationPath = PromptForSavePath(suggestedFileName);
            });

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                e.Cancel = true;
                WebView2InitLogger.Instance.LogMessage("Download cancelled by user (no save path selected).", null);
                return;
            }

            // WebView2 writes the file to this path and does not show its own prompt.
            e.ResultFilePath = destinationPath;
            var downloadOperation = e.DownloadOperation;
            if (downloadOperation != null)
            {
                // The subscription is removed again in OnDownloadStateChanged once the download
                // reaches Completed or Interrupted.
                downloadOperation.StateChanged += OnDownloadStateChanged;
            }

            WebView2InitLogger.Instance.LogMessage($"Download starting: {destinationPath}", null);
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
            // Any handled failure cancels the download, so nothing is written to a path the user
            // did not choose. Critical exceptions are excluded by the filter and propagate after
            // the deferral is completed.
            TryCancelDownload(e);
        }
        catch (COMException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
            TryCancelDownload(e);
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
            TryCancelDownload(e);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("Error in DownloadStarting handler", ex);
            TryCancelDownload(e);
        }
        finally
        {
            deferral?.Complete();
        }
    }

    /// <summary>
    /// Swallows the errors that the event args can raise when they are no longer usable, so the
    /// error path in the handler cannot throw again.
    /// </summary>
    private static void TryCancelDownload(CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            e.Cancel = true;
        }
        catch (COMException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Schedules the save-path prompt for a managed download on the WebView dispatcher.
    /// </summary>
    private void QueuePromptedManagedDownload(string downloadUri, string suggestedFileName)
    {
        Action queueOnDispatcher = () => PromptAndQueueManagedDownload(downloadUri, suggestedFileName);

        try
        {
            // When the dispatcher is shutting down, the prompt is dropped with only a log entry.
            // WebView2 has already cancelled its own transfer, so nothing is saved.
            if (_dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                WebView2InitLogger.Instance.LogMessage("Download prompt cancelled because the WebView dispatcher is unavailable.", null);
                return;
            }

            // Background priority runs the dialog after pending input and render work, and after
            // the DownloadStarting handler has returned.
            _dispatcher.BeginInvoke(queueOnDispatcher, DispatcherPriority.Background);
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Download prompt cancelled because the WebView dispatcher is unavailable.", ex);
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Download prompt cancelled because the WebView dispatcher is unavailable.", ex);
        }
    }

    /// <summary>
    /// Runs on the dispatcher thread, so both the dialog and the cookie read in
    /// QueueManagedDownload happen there.
    /// </summary>
    private void PromptAndQueueManagedDownload(string downloadUri, string suggestedFileName)
    {
        try
        {
            var destinationPath = PromptForSavePath(suggestedFileName);
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                WebView2InitLogger.Instance.LogMessage("Download cancelled by user (no save path selected).", null);
                return;
            }

            // This returns once the transfer is started, so transfer failures are reported inside
            // QueueManagedDownload's task and do not reach the catches below.
            QueueManagedDownload(downloadUri, destinationPath);
            WebView2InitLogger.Instance.LogMessage($"Download handed off to managed downloader: {destinationPath}", null);
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
        }
        catch (COMException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("Error in managed download prompt", ex);
        }
    }

    private void QueueManagedDownload(string downloadUri, string destinationPath)
    {
        // The transfer runs on the thread pool, and its result is reported only through
        // PostDownloadNotification, so nothing awaits this task.
        // The session cookies are read on the dispatcher thread, where the WebView2 cookie manager
        // must be used, and are sent with the managed request.
        var cookieHeaderTask = GetCookieHeaderAsync(downloadUri);
        _ = Task.Run(async () =>
        {
            try
            {
                // A failure while reading cookies lands in the same catch and is reported as an
                // interrupted download.
                var cookieHeader = await cookieHeaderTask.ConfigureAwait(false);
                await DownloadFileWithHttpClientAsync(downloadUri, destinationPath, cookieHeader).ConfigureAwait(false);
                PostDownloadNotification(() => NotifyDownloadCompleted(destinationPath));
            }
            catch (Exception ex)
            {
                // The partial file is removed before the failure is reported, and the exception
                // message becomes the reason text.
                TryDeletePartialFile(destinationPath);
                PostDownloadNotification(() => NotifyDownloadInterrupted(ex.Message));
            }
        });
    }

    /// <summary>
    /// Posts a notification to the dispatcher at background priority. Falls back to an inline
    /// call if the dispatcher is unavailable (shutdown in progress or already finished).
    /// </summary>
    private void PostDownloadNotification(Action action)
    {
        if (action == null)
        {
            return;
        }

        try
        {
            // With no usable dispatcher, the notification runs inline on the calling thread-pool
            // thread instead of being lost.
            if (_dispatcher == null || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                action();
                return;
            }

            _dispatcher.BeginInvoke(action, DispatcherPriority.Background);
        }
        catch (ObjectDisposedException)
        {
            // BeginInvoke can still throw if shutdown begins between the check and the call, and
            // the same inline fallback applies.
            action();
        }
        catch (InvalidOperationException)
        {
            action();
        }
    }

    /// <summary>
    /// Must be called on the dispatcher thread. If CoreWebView2 is not initialized, or no cookies
    /// match the URI, it returns null and the request goes out without a Cookie header.
    /// </summary>
    private async Task<string?> GetCookieHeaderAsync(string downloadUri)
    {
        var coreWebView2 = _webView.CoreWebView2;
        if (coreWebView2 == null)
        {
            return null;
        }

        var cookies = await coreWebView2.CookieManager.GetCookiesAsync(downloadUri);
        if (cookies == null || cookies.Count == 0)
        {
            return null;
        }

        // For example, cookies sid=abc and lang=en become "sid=abc; lang=en".
        return string.Join("; ", cookies.ConvertAll(c => $"{c.Name}={c.Value}"));
    }

    private static async Task DownloadFileWithHttpClientAsync(string downloadUri, string destinationPath, string? cookieHeader)
    {
        // Creates a missing destination folder. GetDirectoryName returns null for a root path,
        // which skips this step.
        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
        if (!string.IsNullOrEmpty(cookieHeader))
        {
            // TryAddWithoutValidation passes the cookie string through without header-value
            // parsing rejecting it.
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
        }

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk rather than buffered in memory first.
        using var response = await ManagedDownloadClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        // A non-success status throws before the file stream is opened.
        response.EnsureSuccessStatusCode();

        using var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // FileMode.Create truncates an existing file, which the save dialog's overwrite prompt has
        // already confirmed. useAsync enables overlapped I/O for the async copy.
        using var fileStream = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);

        await responseStream.CopyToAsync(fileStream).ConfigureAwait(false);
    }

    /// <summary>
    /// Best effort only: delete failures are swallowed so they cannot replace the failure that is
    /// being reported.
    /// </summary>
    private static void TryDeletePartialFile(string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(destinationPath) || !File.Exists(destinationPath))
        {
            return;
        }

        try
        {
            File.Delete(destinationPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private string? PromptForSavePath(string suggestedFileName)
    {
        var downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var initialDirectory = string.IsNullOrEmpty(downloadsPath)
            ? null
            : downloadsPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar + "Downloads";

        using var dialog = new Forms.SaveFileDialog
        {
            FileName = suggestedFileName,
            Title = "Save download",
            OverwritePrompt = true,
            AddExtension = true,
        };

        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // For example, "report.pdf" gives DefaultExt "pdf" and the filter "PDF files
        // (*.pdf)|*.pdf|All files (*.*)|*.*".
        var extension = Path.GetExtension(suggestedFileName);
        if (!string.IsNullOrEmpty(extension))
        {
            var extensionWithoutDot = extension.TrimStart('.');
            dialog.DefaultExt = extensionWithoutDot;
            dialog.Filter = $"{extensionWithoutDot.ToUpperInvariant()} files (*{extension})|*{extension}|All files (*.*)|*.*";
        }
        else
        {
            dialog.Filter = "All files (*.*)|*.*";
        }

        // With an owner, the dialog is modal to the AutoCAD main window. With no owner, it is
        // shown unowned.
        var owner = TryGetAutoCadOwner();
        var result = owner is null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(owner);

        // Cancel or any result other than OK gives null, which both callers treat as the user
        // cancelling.
        if (result != Forms.DialogResult.OK)
        {
            return null;
        }

        return dialog.FileName;
    }

    private static string GetSuggestedFileName(CoreWebView2DownloadStartingEventArgs e)
    {
        var downloadOperation = e.DownloadOperation;
        if (downloadOperation == null)
        {
            return "download";
        }

        if (!string.IsNullOrWhiteSpace(downloadOperation.ResultFilePath))
        {
            return Path.GetFileName(downloadOperation.ResultFilePath);
        }

        var uri = downloadOperation.Uri;
        if (!string.IsNullOrWhiteSpace(uri))
        {
            try
            {
                var uriValue = new Uri(uri);
                var fileName = Path.GetFileName(uriValue.LocalPath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return fileName;
                }
            }
            catch (UriFormatException)
            {
                return "download";
            }
        }

        return "download";
    }

    /// <summary>
    /// Errors from reading the COM operation become null, which CanUseManagedDownload treats as not
    /// managed.
    /// </summary>
    private static string? GetDownloadUri(CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            return e?.DownloadOperation?.Uri;
        }
        catch (COMException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }


    /// <summary>
    /// Only absolute URIs with an http or https scheme qualify. Relative or unparsable strings
    /// return false.
    /// </summary>
    private static bool CanUseManagedDownload(string? downloadUri)
    {
        if (string.IsNullOrWhiteSpace(downloadUri) || !Uri.TryCreate(downloadUri, UriKind.Absolute, out var uriValue))
        {
            return false;
        }

        return string.Equals(uriValue.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               || string.Equals(uriValue.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any non-critical failure, or a zero handle, yields null and leaves the dialog unowned.
    /// </summary>
    private static Forms.IWin32Window? TryGetAutoCadOwner()
    {
        try
        {
            var handle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            if (handle != IntPtr.Zero)
            {
                return new AutoCadWindowOwner(handle);
            }
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ex);
        }
        catch (COMException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ex);
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ex);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("Could not get AutoCAD main window for download save dialog", ex);
        }

        return null;
    }

    /// <summary>
    /// Wraps a raw window handle so that it can be passed to ShowDialog as the owner.
    /// </summary>
    private sealed class AutoCadWindowOwner : Forms.IWin32Window
    {
        public AutoCadWindowOwner(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }

    /// <summary>
    /// Used only for downloads that WebView2 keeps. On each terminal state it unsubscribes before
    /// notifying, so each outcome is reported once.
    /// </summary>
    private void OnDownloadStateChanged(object? sender, object eventArgs)
    {
        if (sender is not CoreWebView2DownloadOperation download)
        {
            return;
        }

        try
        {
            var state = download.State;
            if (state == CoreWebView2DownloadState.InProgress)
            {
                return;
            }

            if (state == CoreWebView2DownloadState.Completed)
            {
                download.StateChanged -= OnDownloadStateChanged;
                NotifyDownloadCompleted(download.ResultFilePath);
                return;
            }

            if (state == CoreWebView2DownloadState.Interrupted)
            {
                download.StateChanged -= OnDownloadStateChanged;
                // The interrupt reason enum is reported by its member name.
                var reason = download.InterruptReason.ToString();
                NotifyDownloadInterrupted(reason);
            }
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
        }
        catch (COMException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage("Error in download StateChanged handler", ex);
        }
    }

    /// <summary>
    /// Shared by both paths. On the managed path it may run on a thread-pool thread when the
    /// dispatcher fallback is taken.
    /// </summary>
    private static void NotifyDownloadCompleted(string? filePath)
    {
        var message = string.IsNullOrWhiteSpace(filePath)
            ? "Download completed."
            : $"Download saved to: {filePath}";

        WebView2InitLogger.Instance.LogMessage(message, null);
        DocumentManager.WriteMessageToCommandLine($"\n[Autograder] {message}\n");
    }

    private static void NotifyDownloadInterrupted(string reason)
    {
        // For example, a reason "NetworkFailed" gives "Download failed: NetworkFailed", and a
        // blank reason gives "Download failed.".
        var reasonText = string.IsNullOrWhiteSpace(reason) ? "." : $": {reason}";
        var message = $"Download failed{reasonText}";

        WebView2InitLogger.Instance.LogMessage(message, null);
        DocumentManager.WriteMessageToCommandLine($"\n[Autograder] {message}\n");
    }
}
