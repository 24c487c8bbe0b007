/*
 * Creates and caches one WebView2 environment per security mode, giving each mode its own user
 * data folder and preferring a browser runtime bundled beside the application over the installed
 * Evergreen runtime. Callers use GetSharedCoreWebView2EnvironmentAsync, which reads or stores the
 * creation task in one of two static fields under a lock, so concurrent callers for the same mode
 * share a single creation. A failed creation is removed from the cache so that a later call tries
 * again. A separate helper decides which exceptions catch-all handlers should let through.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LORDETEC.Civil3D.Common.Helpers;

/// <summary>
/// Manages WebView2 user data folder configuration.
/// </summary>
public static class WebView2ProfileManager
{
    /// <summary>
    /// Gets the consistent user data folder path for WebView2.
    /// Uses a mode-specific profile.
    /// </summary>
    public static string GetUserDataFolder(WebViewSecurityMode securityMode)
    {
        // LegacyInterop gets its own profile path, and every other mode value maps to the secure
        // hosted profile.
        return securityMode == WebViewSecurityMode.LegacyInterop
            ? LORDETEC.Civil3D.Common.Configuration.DesktopHostPaths.GetLegacyInteropWebViewProfilePath()
            : LORDETEC.Civil3D.Common.Configuration.DesktopHostPaths.GetSecureHostedWebViewProfilePath();
    }
}

public static class WebViewInitializer
{
    /// <summary>
    /// Guards both cached task fields and is held only while reading or writing them, never across
    /// an await.
    /// </summary>
    private static readonly object EnvironmentLock = new();
    private static Task<CoreWebView2Environment>? _secureHostedEnvironmentTask;
    private static Task<CoreWebView2Environment>? _legacyInteropEnvironmentTask;

    /// <summary>
    /// Gets the shared WebView2 environment with a consistent user data folder configuration.
    /// </summary>
    public static async Task<CoreWebView2Environment> GetSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode securityMode)
    {
        Task<CoreWebView2Environment> environmentTask;
        lock (EnvironmentLock)
        {
            // The task is cached rather than the finished environment, so callers that arrive
            // while creation is still running await the same task instead of starting a second
            // one.
            environmentTask = GetCachedEnvironmentTask(securityMode);
            if (environmentTask == null)
            {
                environmentTask = CreateSharedCoreWebView2EnvironmentAsync(securityMode);
                SetCachedEnvironmentTask(securityMode, environmentTask);
            }
        }

        try
        {
            return await environmentTask.ConfigureAwait(false);
        }
        catch
        {
            lock (EnvironmentLock)
            {
                // Clears the slot only if it still holds this failed task, so a newer attempt
                // stored by another caller is not discarded. Each awaiting caller then gets the
                // original exception from the rethrow.
                if (ReferenceEquals(GetCachedEnvironmentTask(securityMode), environmentTask))
                {
                    SetCachedEnvironmentTask(securityMode, null);
                }
            }

            throw;
        }
    }

    private static async Task<CoreWebView2Environment> CreateSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode securityMode)
    {
        // Null when the bundled executable is absent, which makes CreateAsync use the installed
        // Evergreen runtime.
        string? browserExecutableFolder = TryResolveBundledBrowserExecutableFolder();
        string userDataFolder = WebView2ProfileManager.GetUserDataFolder(securityMode);
        // Default options, and the same instance is reused for the fallback attempt.
        var options = new CoreWebView2EnvironmentOptions();

        try
        {
            EnsureRuntimeAvailable(browserExecutableFolder);
            return await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder,
                userDataFolder,
                options).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Without a bundled folder the first attempt already used the installed runtime, so
            // there is nothing to fall back to; the error is logged and rethrown.
            if (string.IsNullOrWhiteSpace(browserExecutableFolder))
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to create WebView2 environment", ex);
                throw;
            }

            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Bundled WebView2 runtime unavailable; falling back to Evergreen runtime", ex);
            // The fallback keeps the same user data folder and throws InvalidOperationException if
            // no installed runtime reports a version either.
            EnsureRuntimeAvailable(null);
            return await CoreWebView2Environment.CreateAsync(
                null,
                userDataFolder,
                options).ConfigureAwait(false);
        }
    }

    private static Task<CoreWebView2Environment>? GetCachedEnvironmentTask(WebViewSecurityMode securityMode)
    {
        // Any mode other than LegacyInterop shares the secure hosted slot, matching the profile
        // choice in GetUserDataFolder.
        return securityMode == WebViewSecurityMode.LegacyInterop
            ? _legacyInteropEnvironmentTask
            : _secureHostedEnvironmentTask;
    }

    private static void SetCachedEnvironmentTask(
        WebViewSecurityMode securityMode,
        Task<CoreWebView2Environment>? environmentTask)
    {
        if (securityMode == WebViewSecurityMode.LegacyInterop)
        {
            _legacyInteropEnvironmentTask = environmentTask;
            return;
        }

        _secureHostedEnvironmentTask = environmentTask;
    }

    private static string? TryResolveBundledBrowserExecutableFolder()
    {
        string browserExecutableFolder = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "runtimes",
            "win-x64",
            "native");
        string browserExecutablePath = Path.Combine(browserExecutableFolder, "msedgewebview2.exe");

        // Checks only that the executable file exists; whether the runtime is usable is checked
        // later by EnsureRuntimeAvailable.
        return File.Exists(browserExecutablePath) ? browserExecutableFolder : null;
    }

    private static void EnsureRuntimeAvailable(string? browserExecutableFolder)
    {
        // With a null folder this queries the installed runtime; an empty or whitespace version
        // counts as no usable runtime.
        string? version = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);
        if (!string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(browserExecutableFolder))
        {
            throw new InvalidOperationException("WebView2 runtime is not installed.");
        }

        throw new InvalidOperationException($"Bundled WebView2 runtime is missing or incomplete at {browserExecutableFolder}");
    }
}

/// <summary>
/// Centralizes the most common application-wide exception filtering decision.
/// Critical exceptions that must never be swallowed in catch-all handlers.
/// </summary>
public static class ExceptionHelper
{
    /// <summary>
    /// Determines whether the specified exception is critical and should never be swallowed
    /// in catch-all exception handlers. These exceptions indicate fatal application health problems.
    /// </summary>
    /// <param name="ex">The exception to evaluate.</param>
    /// <returns>True if the exception is critical and should be rethrown; false otherwise.</returns>
    public static bool IsCriticalException(Exception ex)
    {
        // Uses `is`, so subclasses of these six types also count as critical.
        return ex is OutOfMemoryException
            || ex is StackOverflowException
            || ex is System.Threading.ThreadAbortException
            || ex is System.Threading.ThreadInterruptedException
            || ex is AccessViolationException
            || ex is ExecutionEngineException;
    }
}
