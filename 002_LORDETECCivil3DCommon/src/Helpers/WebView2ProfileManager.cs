/*
 * Resolves two WebView2 user data folders once, in the static constructor, and hands out one of
 * them per security mode. When the test environment variable is set, both folders are created as
 * subfolders of that root. Otherwise both come from DesktopHostPaths. LegacyInterop gets the
 * legacy folder and every other mode gets the secure hosted one.
 */
using System;
using System.IO;
using LORDETEC.Civil3D.Common.Configuration;

namespace LORDETEC.Civil3D.Common.Helpers;

/// <summary>
/// Resolves the WebView2 user data folder for each security mode.
/// </summary>
public static class WebView2ProfileManager
{
    private const string E2EUserDataRootEnvironmentVariable = "CFB_E2E_WEBVIEW2_USER_DATA_ROOT";

    private static readonly string _secureHostedUserDataFolder;
    private static readonly string _legacyInteropUserDataFolder;

    static WebView2ProfileManager()
    {
        var e2eUserDataRoot = Environment.GetEnvironmentVariable(E2EUserDataRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(e2eUserDataRoot))
        {
            // A relative value resolves against the current directory. For example, a root of
            // "C:\e2e" gives "C:\e2e\SecureHostedProfile" and "C:\e2e\LegacyInteropProfile". A
            // failure here surfaces as a TypeInitializationException on first use of the class.
            var resolvedRoot = EnsureDirectoryExists(Path.GetFullPath(e2eUserDataRoot.Trim()));
            _secureHostedUserDataFolder = EnsureChildDirectoryExists(resolvedRoot, "SecureHostedProfile");
            _legacyInteropUserDataFolder = EnsureChildDirectoryExists(resolvedRoot, "LegacyInteropProfile");
            return;
        }

        _secureHostedUserDataFolder = DesktopHostPaths.GetSecureHostedWebViewProfilePath();
        _legacyInteropUserDataFolder = DesktopHostPaths.GetLegacyInteropWebViewProfilePath();
    }

    public static string GetUserDataFolder(WebViewSecurityMode securityMode)
    {
        // The default arm also covers any undefined enum value.
        return securityMode switch
        {
            WebViewSecurityMode.LegacyInterop => _legacyInteropUserDataFolder,
            _ => _secureHostedUserDataFolder
        };
    }

    private static string EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    private static string EnsureChildDirectoryExists(string root, string childName)
    {
        var rootDirectory = new DirectoryInfo(root);
        // CreateSubdirectory creates the folder if it is missing and returns the existing one
        // otherwise.
        var child = rootDirectory.CreateSubdirectory(childName);
        return child.FullName;
    }
}
