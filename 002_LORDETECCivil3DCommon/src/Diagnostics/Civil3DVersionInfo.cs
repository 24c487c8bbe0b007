/*
 * Builds a JSON description of the running Civil 3D installation and the AutoCAD-based products
 * under it. BuildPayload takes the folder of the current process's executable as the install root
 * and reads the file versions of known binaries there. It then pairs each product with a
 * ProductInfo label from the HKLM AutoCAD registry release whose variant Location equals that
 * root. Handled process, file and registry errors yield empty strings instead of exceptions.
 * BuildDisplayName condenses the product entry into one line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Diagnostics;

/// <summary>
/// One ProductInfo registry entry: the subkey name as label and its SPNum value, which BestLabel
/// uses for ranking.
/// </summary>
internal sealed class Civil3DProductInfoLabel
{
    internal string Label { get; set; }

    internal double ServicePackNumber { get; set; }
}

internal static class Civil3DVersionInfo
{
    internal static JObject BuildPayload()
    {
        var installRoot = GetCurrentInstallRoot();
        return BuildPayloadForInstallRoot(installRoot, ReadProductInfoLabels(installRoot));
    }

    internal static string BuildDisplayName()
    {
        var payload = BuildPayload();
        var product = payload["product"] as JObject;
        var civilLabel = product?["label"]?.Value<string>();
        var civilVersion = product?["version"]?.Value<string>();
        // Example: version "1.2" and label "Civil 3D X" give "1.2 Civil 3D X". With only one of
        // them, that one is returned, and with neither the result is empty.
        if (!string.IsNullOrWhiteSpace(civilVersion) && !string.IsNullOrWhiteSpace(civilLabel))
        {
            return $"{civilVersion} {civilLabel}";
        }

        return string.IsNullOrWhiteSpace(civilLabel) ? civilVersion ?? string.Empty : civilLabel;
    }

    internal static JObject BuildPayloadForInstallRoot(string installRoot, IEnumerable<Civil3DProductInfoLabel> productInfoLabels)
    {
        // Null input means no labels, and blank labels are dropped before any matcher runs.
        var labels = (productInfoLabels ?? Array.Empty<Civil3DProductInfoLabel>())
            .Where(item => !string.IsNullOrWhiteSpace(item.Label))
            .ToArray();
        // The AutoCAD matcher skips labels that also mention Map or Architecture, leaving those to
        // their own entries. Only acad.exe's version is normalized.
        return new JObject
        {
            ["product"] = BuildItem(
                "Civil 3D",
                GetFileVersion(installRoot, "C3D\\AeccDbMgd.dll", false),
                BestLabel(labels, label => label.IndexOf("Civil 3D", StringComparison.OrdinalIgnoreCase) >= 0)),
            ["built_on"] = new JArray
            {
                BuildItem("AutoCAD", GetFileVersion(installRoot, "acad.exe", true), BestLabel(labels, label =>
                    label.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    label.IndexOf("Map", StringComparison.OrdinalIgnoreCase) < 0 &&
                    label.IndexOf("Architecture", StringComparison.OrdinalIgnoreCase) < 0)),
                BuildItem("Autodesk AutoCAD Map 3D", GetFileVersion(installRoot, "Map\\acmap.dll", false), BestLabel(labels, label =>
                    label.IndexOf("Map 3D", StringComparison.OrdinalIgnoreCase) >= 0)),
                BuildItem("AutoCAD Architecture", GetFileVersion(installRoot, "AecBase.dbx", false), BestLabel(labels, label =>
                    label.IndexOf("Architecture", StringComparison.OrdinalIgnoreCase) >= 0))
            }
        };
    }

    /// <summary>
    /// A null version or label becomes an empty string, so every item keeps three string keys.
    /// </summary>
    private static JObject BuildItem(string name, string version, string label) => new()
    {
        ["name"] = name,
        ["version"] = version ?? string.Empty,
        ["label"] = label ?? string.Empty
    };

    private static string GetCurrentInstallRoot()
    {
        try
        {
            // An empty root, returned here on the listed errors, makes every version and label in
            // the payload empty.
            var executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            return string.IsNullOrWhiteSpace(executablePath) ? string.Empty : Path.GetDirectoryName(executablePath);
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private static string GetFileVersion(string installRoot, string relativePath, bool normalizeAutoCad)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installRoot) || string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            var filePath = Path.Combine(installRoot, relativePath);
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            var info = FileVersionInfo.GetVersionInfo(filePath);
            // FileVersion is preferred; ProductVersion is used only when FileVersion is blank.
            var version = string.IsNullOrWhiteSpace(info.FileVersion) ? info.ProductVersion ?? string.Empty : info.FileVersion;
            return normalizeAutoCad ? NormalizeAutoCadVersion(version) : version;
        }
        catch (Exception exception) when (exception is IOException or System.Security.SecurityException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return string.Empty;
        }
    }

    private static string NormalizeAutoCadVersion(string version)
    {
        // Example: "R1.2.3.4.5" matches with group "3.4.5" and becomes "V.3.4.5"; a string not
        // fitting the pattern is returned unchanged.
        var match = Regex.Match(version ?? string.Empty, @"^R\d+\.\d+\.(\d+\.\d+\.\d+)");
        return match.Success ? $"V.{match.Groups[1].Value}" : version ?? string.Empty;
    }

    /// <summary>
    /// The highest SPNum wins, and on a tie the label that sorts last, ignoring case, wins. For
    /// instance, SP 2 beats SP 1, and between two SP 0 labels "B" beats "A". No match gives an
    /// empty string.
    /// </summary>
    private static string BestLabel(IEnumerable<Civil3DProductInfoLabel> labels, Func<string, bool> matches) =>
        labels
            .Where(item => matches(item.Label))
            .OrderByDescending(item => item.ServicePackNumber)
            .ThenByDescending(item => item.Label, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()?.Label ?? string.Empty;

    private static IEnumerable<Civil3DProductInfoLabel> ReadProductInfoLabels(string installRoot)
    {
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            return Enumerable.Empty<Civil3DProductInfoLabel>();
        }

        try
        {
            // Each subkey is a release. The first one, in registry enumeration order, with a
            // variant installed at the install root supplies the labels, and the search stops.
            using var autocadKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD");
            if (autocadKey is null)
            {
                return Enumerable.Empty<Civil3DProductInfoLabel>();
            }

            foreach (var releaseName in autocadKey.GetSubKeyNames())
            {
                using var releaseKey = autocadKey.OpenSubKey(releaseName);
                if (releaseKey is null || !ReleaseMatchesInstallRoot(releaseKey, installRoot))
                {
                    continue;
                }

                return ReadReleaseProductInfoLabels(releaseKey).ToArray();
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access and IO errors are traced and fall through to an empty result.
            Trace.TraceWarning("Failed to read Civil 3D product info labels for install root '{0}': {1}", installRoot, exception);
        }

        return Enumerable.Empty<Civil3DProductInfoLabel>();
    }

    private static bool ReleaseMatchesInstallRoot(RegistryKey release, string installRoot)
    {
        // Both sides are made absolute and stripped of trailing separators, so C:\A\ and C:\A
        // compare equal, ignoring case.
        var normalizedInstallRoot = NormalizePath(installRoot);
        foreach (var variantName in release.GetSubKeyNames())
        {
            using var variantKey = release.OpenSubKey(variantName);
            var location = variantKey?.GetValue("Location") as string;
            if (!string.IsNullOrWhiteSpace(location) && string.Equals(NormalizePath(location), normalizedInstallRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<Civil3DProductInfoLabel> ReadReleaseProductInfoLabels(RegistryKey release)
    {
        var labels = new List<Civil3DProductInfoLabel>();
        var productNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variantName in release.GetSubKeyNames())
        {
            // The product name is the part before the first colon. "P:1" and "P:2" share product
            // "P", and the HashSet ensures its ProductInfo key is read once.
            var productName = variantName.Split(':')[0];
            if (!productNames.Add(productName))
            {
                continue;
            }

            using var productInfoKey = release.OpenSubKey(productName + @"\ProductInfo");
            if (productInfoKey is null)
            {
                continue;
            }

            // Each ProductInfo subkey name becomes a label; a missing subkey or SPNum value gives
            // service pack 0.
            foreach (var labelName in productInfoKey.GetSubKeyNames())
            {
                using var labelKey = productInfoKey.OpenSubKey(labelName);
                labels.Add(new Civil3DProductInfoLabel
                {
                    Label = labelName,
                    ServicePackNumber = ParseServicePackNumber(labelKey?.GetValue("SPNum"))
                });
            }
        }

        return labels;
    }

    /// <summary>
    /// Null or unparseable values give 0; parsing uses the current culture, e.g. "2" gives 2.
    /// </summary>
    private static double ParseServicePackNumber(object value) => value is null
        ? 0
        : double.TryParse(value.ToString(), out var result) ? result : 0;

    private static string NormalizePath(string path) => string.IsNullOrWhiteSpace(path)
        ? string.Empty
        : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
