/*
 * Resolves the desktop host's per-user folders and state files under a
 * LocalAppData\LORDETEC\Civil3D root, and prunes old support bundles. The root comes from
 * GetLocalApplicationDataRootPath, which an end-to-end test environment variable can redirect.
 * Each getter builds its path through CombineUnder, which keeps every segment a single child name
 * inside its base. Directory getters create their directory on each call, and state-file getters
 * create the parent folder but never the file. PruneBundleDirectories keeps the newest crash and
 * manual bundles and traces, rather than throws, failed deletions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Configuration;

internal static class DesktopHostPaths
{
    private const string VendorFolderName = "LORDETEC";
    private const string ProductFolderName = "Civil3D";
    private const string AuthFolderName = "Auth";
    private const string WebViewFolderName = "WebView2";
    private const string CrashListenerFolderName = "CrashListener";
    private const string CrashBundlesFolderName = "CrashBundles";
    private const string LogsFolderName = "Logs";
    private const string TestingFilesFolderName = "TestingFiles";
    private const string ActivityFolderName = "Activity";
    private const string UpdateFolderName = "Update";
    private const string UpdateDownloadsFolderName = "Downloads";
    private const string AutomationFolderName = "Automation";
    private const string E2ELocalAppDataRootEnvironmentVariable = "CFB_E2E_LOCAL_APP_DATA_ROOT";
    private const string UseLocalFrontendFlagFileName = "use-local-frontend.flag";
    private const string AuthTokenFileName = "auth_token.json";
    private const string CrashListenerStateFileName = "crash-listener-state.json";
    private const string UpdateNotificationStateFileName = "update-notification-state.json";
    private const string SecureHostedProfileFolderName = "SecureHostedProfile";
    private const string LegacyInteropProfileFolderName = "LegacyInteropProfile";

    /// <summary>
    /// Each bundle kind has its own cap, so a prune leaves up to five crash bundles plus up to five
    /// manual bundles.
    /// </summary>
    internal const int MaxRetainedCrashBundleDirectories = 5;
    internal const int MaxRetainedManualSupportBundleDirectories = 5;

    /// <summary>
    /// An existing lock file that cannot be opened exclusively means another process still holds
    /// it. A lock file that opens, or no file at all, counts as no installation in progress.
    /// Calling this also creates the desktop root folder.
    /// </summary>
    internal static bool IsInstallationInProgress()
    {
        var lockPath = Path.Combine(GetDesktopRootPath(), "installation.lock");
        if (!File.Exists(lockPath))
        {
            return false;
        }

        try
        {
            // FileShare.None fails with IOException while another handle is open on the file; a
            // successful handle is disposed at once.
            using var fs = File.Open(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    internal static string GetDesktopRootPath()
    {
        var localApplicationDataPath = GetLocalApplicationDataRootPath();
        var desktopRootPath = CombineUnder(CombineUnder(localApplicationDataPath, VendorFolderName), ProductFolderName);
        EnsureDirectoryExists(desktopRootPath);
        return desktopRootPath;
    }

    internal static string GetLocalApplicationDataRootPath()
    {
        var overriddenLocalAppDataRoot =
            Environment.GetEnvironmentVariable(E2ELocalAppDataRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overriddenLocalAppDataRoot))
        {
            // The override may be relative; GetFullPath resolves it against the current working
            // directory, so the derived paths are absolute.
            return Path.GetFullPath(overriddenLocalAppDataRoot);
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    internal static string GetLogsDirectoryPath() => EnsureAndReturnDirectory(
        CombineUnder(GetDesktopRootPath(), LogsFolderName));

    internal static string GetTestingFilesDirectoryPath() => EnsureAndReturnDirectory(
        CombineUnder(GetDesktopRootPath(), TestingFilesFolderName));

    internal static string GetCrashBundlesDirectoryPath() => EnsureAndReturnDirectory(
        CombineUnder(GetDesktopRootPath(), CrashBundlesFolderName));

    internal static void PruneOldCrashBundleDirectories()
    {
        PruneBundleDirectories(GetCrashBundlesDirectoryPath());
    }

    internal static void PruneBundleDirectories(string root)
    {
        // A missing bundle root is a no-op rather than an error.
        if (!Directory.Exists(root))
        {
            return;
        }

        var directories = Directory.GetDirectories(root)
            .Select(path => new DirectoryInfo(path))
            .ToArray();

        // A folder holding crash-manifest.json is a crash bundle whatever its name. Sorting newest
        // first by last write time makes Skip spare the newest ones.
        var crashDirectories = directories
            .Where(info => File.Exists(CombineUnder(info.FullName, "crash-manifest.json")))
            .OrderByDescending(info => info.LastWriteTimeUtc);

        DeleteBeyondRetention(crashDirectories, MaxRetainedCrashBundleDirectories);

        // Manual bundles need a manual- prefix and no manifest, so no folder falls in both groups,
        // and folders matching neither are never deleted. Example: seven manual- folders lose
        // their two oldest.
        var manualDirectories = directories
            .Where(info => info.Name.StartsWith("manual-", StringComparison.OrdinalIgnoreCase)
                && !File.Exists(CombineUnder(info.FullName, "crash-manifest.json")))
            .OrderByDescending(info => info.LastWriteTimeUtc);

        DeleteBeyondRetention(manualDirectories, MaxRetainedManualSupportBundleDirectories);
    }

    private static void DeleteBeyondRetention(
        IEnumerable<DirectoryInfo> directories,
        int retainCount)
    {
        // Deletion is recursive; a failure on one folder is traced and the loop continues with the
        // rest.
        foreach (var directory in directories.Skip(retainCount))
        {
            try
            {
                Directory.Delete(directory.FullName, recursive: true);
            }
            catch (IOException exception)
            {
                Trace.TraceWarning(
                    "Failed to prune support bundle directory {0}: {1}",
                    directory.FullName,
                    exception.Message);
            }
            catch (UnauthorizedAccessException exception)
            {
                Trace.TraceWarning(
                    "Failed to prune support bundle directory {0}: {1}",
                    directory.FullName,
                    exception.Message);
            }
        }
    }

    internal static string GetCrashListenerStatePath() => CombineUnder(
        EnsureAndReturnDirectory(CombineUnder(GetDesktopRootPath(), CrashListenerFolderName)),
        CrashListenerStateFileName);

    internal static string GetAuthTokenPath() => CombineUnder(
        EnsureAndReturnDirectory(CombineUnder(GetDesktopRootPath(), AuthFolderName)),
        AuthTokenFileName);

    internal static string GetSecureHostedWebViewProfilePath() => EnsureAndReturnDirectory(
        CombineUnder(
            EnsureAndReturnDirectory(CombineUnder(GetDesktopRootPath(), WebViewFolderName)),
            SecureHostedProfileFolderName));

    internal static string GetLegacyInteropWebViewProfilePath() => EnsureAndReturnDirectory(
        CombineUnder(
            EnsureAndReturnDirectory(CombineUnder(GetDesktopRootPath(), WebViewFolderName)),
            LegacyInteropProfileFolderName));

    /// <summary>
    /// Built from the OS LocalApplicationData folder directly, so the test override does not
    /// redirect it, and no folder is created; the returned file may not exist.
    /// </summary>
    internal static string GetInstalledDesktopHostExecutablePath() => CombineUnder(
        CombineUnder(
            CombineUnder(
                CombineUnder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorFolderName),
                ProductFolderName),
            "DesktopHost"),
        "LORDETEC.Civil3D.DesktopHost.exe");

    internal static string GetActivityDirectoryPath() => EnsureAndReturnDirectory(
        CombineUnder(GetDesktopRootPath(), ActivityFolderName));

    internal static string GetUpdateNotificationStatePath() => CombineUnder(
        EnsureAndReturnDirectory(CombineUnder(GetDesktopRootPath(), UpdateFolderName)),
        UpdateNotificationStateFileName);

    internal static string GetUpdateDownloadsDirectoryPath() => EnsureAndReturnDirectory(
        CombineUnder(
            EnsureAndReturnDirectory(CombineUnder(GetDesktopRootPath(), UpdateFolderName)),
            UpdateDownloadsFolderName));

    internal static string GetAutomationDirectoryPath() => EnsureAndReturnDirectory(
        CombineUnder(GetDesktopRootPath(), AutomationFolderName));

    internal static string GetAutomationWorkerStatePath() => CombineUnder(
        GetAutomationDirectoryPath(),
        "worker-state.json");

    internal static string GetAutomationAuthHealthPath() => CombineUnder(
        GetAutomationDirectoryPath(),
        "auth-session-healthy.txt");

    /// <summary>
    /// Only the path is returned; nothing here creates or checks the flag file.
    /// </summary>
    internal static string GetUseLocalFrontendFlagPath()
    {
        return CombineUnder(GetDesktopRootPath(), UseLocalFrontendFlagFileName);
    }

    private static string EnsureAndReturnDirectory(string path)
    {
        EnsureDirectoryExists(path);
        return path;
    }

    internal static string CombineUnder(string basePath, string segment)
    {
        // Example: "Logs" passes and "" or "C:\x" throws. "a\b" is reduced by GetFileName to "b",
        // and "a\" leaves an empty name and throws. ".." passes here but is rejected by
        // CombineRelativePath because it resolves to the parent.
        if (string.IsNullOrWhiteSpace(segment))
        {
            throw new ArgumentException("Path segment must not be empty.", nameof(segment));
        }

        if (Path.IsPathRooted(segment))
        {
            throw new ArgumentException("Path segment must be relative.", nameof(segment));
        }

        var fileName = Path.GetFileName(segment);
        if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName))
        {
            throw new ArgumentException("Path segment must be a relative child name.", nameof(segment));
        }

        return CombineRelativePath(basePath, fileName);
    }

    private static string CombineRelativePath(string basePath, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(basePath))
        {
            throw new ArgumentException("Base path must not be empty.", nameof(basePath));
        }

        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("Relative path must not be empty.", nameof(relativePath));
        }

        if (Path.IsPathRooted(relativePath))
        {
            throw new ArgumentException("Relative path must not be rooted.", nameof(relativePath));
        }

        // The base gets exactly one trailing separator so the prefix test cannot accept a sibling.
        // For base C:\Data, C:\Data2\x fails while C:\Data\x passes; the comparison ignores case.
        var normalizedBase = Path.GetFullPath(basePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(normalizedBase + relativePath);
        if (!combined.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Relative path must stay under the base path.", nameof(relativePath));
        }

        return combined;
    }

    private static void EnsureDirectoryExists(string path)
    {
        // A blank path is ignored instead of throwing; CreateDirectory also creates any missing
        // parent folders.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }
}
