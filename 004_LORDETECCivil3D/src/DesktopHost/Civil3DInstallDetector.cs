/*
 * Finds the Civil 3D installs on this machine by walking two levels of subkeys under the AutoCAD
 * registry key and passing each product key's ProductName and AcadLocation to ToInstallation,
 * which builds an entry or rejects the key. DetectInstalled then keeps one entry per year, newest
 * first. A registry access error is logged and ends the walk, and the installs found up to that
 * point are still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal sealed class Civil3DInstallation
    {
        internal int Year { get; set; }
        internal string Label { get; set; }
        /// <summary>
        /// Full path of acad.exe, built by ToInstallation only after that file was found to exist.
        /// </summary>
        internal string AcadPath { get; set; }
    }

    /// <summary>
    /// Lists the Civil 3D versions installed on this machine from the AutoCAD product keys
    /// (HKLM\SOFTWARE\Autodesk\AutoCAD\{release}\{product}: ProductName, AcadLocation). Only years
    /// the command line accepts and installs whose acad.exe exists are listed, newest first.
    /// </summary>
    internal static class Civil3DInstallDetector
    {
        private const string AutoCadKeyPath = @"SOFTWARE\Autodesk\AutoCAD";
        /// <summary>
        /// Captures the four digits after "Civil 3D" in any letter case: a product name such as
        /// "Civil 3D 2024" gives "2024". A name without such digits yields no install.
        /// </summary>
        private static readonly Regex CivilYearPattern = new Regex(@"Civil 3D (\d{4})", RegexOptions.IgnoreCase);

        internal static IReadOnlyList<Civil3DInstallation> DetectInstalled()
        {
            var installs = new List<Civil3DInstallation>();
            try
            {
                // OpenSubKey gives null for a missing key, and the null-conditional calls then
                // enumerate an empty array, so a machine without AutoCAD yields an empty list
                // rather than an exception.
                using (var autoCadKey = Registry.LocalMachine.OpenSubKey(AutoCadKeyPath))
                {
                    foreach (var release in autoCadKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using (var releaseKey = autoCadKey.OpenSubKey(release))
                        {
                            foreach (var product in releaseKey?.GetSubKeyNames() ?? Array.Empty<string>())
                            {
                                using (var productKey = releaseKey.OpenSubKey(product))
                                {
                                    // The values are read with "as string", so a missing value or
                                    // one of another registry type becomes null, which
                                    // ToInstallation rejects.
                                    var install = ToInstallation(
                                        productKey?.GetValue("ProductName") as string,
                                        productKey?.GetValue("AcadLocation") as string);
                                    if (install != null)
                                        installs.Add(install);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                // Only the security, access and IO failures listed above are caught here; installs
                // gathered before the failure are kept and returned below.
                LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestingFiles] Civil 3D detection failed", ex);
            }

            // When two product keys give the same year, only the first one met in registry
            // enumeration order is kept. Sorting descending puts, for example, 2025 before 2024.
            return installs
                .GroupBy(install => install.Year)
                .Select(group => group.First())
                .OrderByDescending(install => install.Year)
                .ToList();
        }

        internal static Civil3DInstallation ToInstallation(string productName, string acadLocation)
        {
            var match = CivilYearPattern.Match(productName ?? string.Empty);
            // The year is run through the command-line parser as if it were passed with the Civil
            // year option, so the list only holds years that parser accepts. A blank AcadLocation
            // also rejects the key.
            if (!match.Success
                || !DesktopCommandLine.TryGetCivilYear(new[] { DesktopCommandLine.CivilYearOption, match.Groups[1].Value }, out var year)
                || string.IsNullOrWhiteSpace(acadLocation))
                return null;

            // AcadLocation is trimmed before acad.exe is appended, so stray whitespace in the
            // registry value does not spoil the path.
            var acadPath = Path.Combine(acadLocation.Trim(), "acad.exe");
            if (!File.Exists(acadPath))
                return null;

            return new Civil3DInstallation { Year = year, Label = "Civil 3D " + year, AcadPath = acadPath };
        }
    }
}
