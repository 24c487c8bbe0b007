/*
 * Manages crash artifacts for acad.exe: the Windows Error Reporting LocalDumps registry key that
 * makes Windows write full dumps into a CrashDumps folder under the local application-data root,
 * the dump files found there, Autodesk CER session folders, and ac$*.tmp logs in the temp folder.
 * Writing under HKLM needs administrator rights, so LaunchElevatedEnableCommand reruns the
 * DesktopHost executable elevated with --enable-wer. EnableForAcad writes the key and IsConfigured
 * reads it back. The Find*Near methods pick artifacts whose last write time falls inside a window
 * around an anchor time, and pruning keeps only the newest WerDumpRetentionCount dumps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Security.Principal;

namespace LORDETEC.Civil3D.Common.Configuration
{
    /// <summary>Machine-wide Windows Error Reporting <c>LocalDumps</c> for <c>acad.exe</c> (full dumps, two retained).</summary>
    internal static class DesktopCrashDumpConfigurator
    {
        /// <summary>
        /// A subkey named after the executable under LocalDumps applies these settings only to
        /// crashes of that executable.
        /// </summary>
        private const string LocalDumpsRegistryPath =
            @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\acad.exe";

        /// <summary>On-disk WER dump filename pattern for AutoCAD crash prompts.</summary>
        internal const string WerDumpFilePattern = "acad*.dmp";

        /// <summary>
        /// Written as DumpType; the value 2 selects a full dump in WER LocalDumps.
        /// </summary>
        internal const int WerDumpTypeFull = 2;

        /// <summary>
        /// Written to the registry as DumpCount and also used as the number of newest dumps
        /// PruneExcessWerDumps keeps.
        /// </summary>
        internal const int WerDumpRetentionCount = 2;

        internal static string GetCrashDumpDirectory()
        {
            return DesktopHostPaths.CombineUnder(
                DesktopHostPaths.GetLocalApplicationDataRootPath(),
                "CrashDumps");
        }

        /// <summary>
        /// Applies the same acad*.dmp name shape as WerDumpFilePattern, and the file must also
        /// exist. TryDeleteWerDump relies on this check to refuse deleting any other file.
        /// </summary>
        internal static bool IsWerDumpFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            var name = Path.GetFileName(filePath);
            return name != null
                && name.StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazy iterator: the directory check runs on first enumeration, not when the method is
        /// called. Zero-length files are skipped.
        /// </summary>
        internal static IEnumerable<FileInfo> EnumerateWerDumpFiles()
        {
            var directory = GetCrashDumpDirectory();
            if (!Directory.Exists(directory))
            {
                yield break;
            }

            foreach (var info in Directory.GetFiles(directory, WerDumpFilePattern, SearchOption.TopDirectoryOnly)
                         .Select(path => new FileInfo(path))
                         .Where(info => info.Exists && info.Length > 0))
            {
                yield return info;
            }
        }

        /// <summary>
        /// Sorts dumps newest first and deletes from the third onward; with five dumps, the three
        /// oldest go. A preserved path is skipped only when it falls among those older dumps, and
        /// it does not count toward the two kept, so three files can remain.
        /// </summary>
        internal static void PruneExcessWerDumps(string preserveDumpPath = null)
        {
            var dumps = EnumerateWerDumpFiles()
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .ToList();

            for (var i = WerDumpRetentionCount; i < dumps.Count; i++)
            {
                var fullName = dumps[i].FullName;
                if (!string.IsNullOrWhiteSpace(preserveDumpPath)
                    && string.Equals(fullName, preserveDumpPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                TryDeleteWerDump(fullName);
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the path isn't an existing acad*.dmp file, or
        /// when the file is locked or access is denied.
        /// </summary>
        internal static bool TryDeleteWerDump(string dumpPath)
        {
            if (!IsWerDumpFilePath(dumpPath))
            {
                return false;
            }

            try
            {
                File.Delete(dumpPath);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// A blank path counts as ready and a missing directory as not ready. Otherwise the session
        /// is ready when minidump.dmp.zip is larger than 10000 bytes or any dialog_*.analytics file
        /// sits directly in the folder.
        /// </summary>
        internal static bool IsCerSessionReadyForPrompt(string cerSessionPath)
        {
            if (string.IsNullOrWhiteSpace(cerSessionPath))
            {
                return true;
            }

            if (!Directory.Exists(cerSessionPath))
            {
                return false;
            }

            var dmpZip = DesktopHostPaths.CombineUnder(cerSessionPath, "minidump.dmp.zip");
            if (File.Exists(dmpZip) && new FileInfo(dmpZip).Length > 10000)
            {
                return true;
            }

            return Directory.GetFiles(cerSessionPath, "dialog_*.analytics", SearchOption.TopDirectoryOnly).Any();
        }

        internal static string GetCerRootDirectory()
        {
            return DesktopHostPaths.CombineUnder(
                DesktopHostPaths.CombineUnder(
                    DesktopHostPaths.GetLocalApplicationDataRootPath(),
                    "Autodesk"),
                "CER");
        }

        /// <summary>CER cache logs rewrite on unrelated activity and are not session output.</summary>
        internal static bool IsIgnoredCerWatcherPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return false;
            }

            var fileName = Path.GetFileName(fullPath);
            if (!string.IsNullOrEmpty(fileName)
                && (string.Equals(fileName, "cer.log", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "upi.log", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "senddmp.log", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // Any path with a segment named cache, with either kind of separator, is ignored; for
            // example ...\CER\cache\a.json.
            return fullPath.IndexOf(@"\cache\", StringComparison.OrdinalIgnoreCase) >= 0
                || fullPath.IndexOf("/cache/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string GetAutoCadCrashLogDirectory()
        {
            // Path.GetTempPath is the current user's temp folder, where ac$*.tmp files are
            // searched.
            return Path.GetTempPath();
        }

        internal static bool IsAutoCadCrashLogFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            var name = Path.GetFileName(filePath);
            return name != null
                && name.StartsWith("ac$", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only bare file names are used; a rooted entry would be skipped by the IsPathRooted check
        /// in IsCerSessionDirectory.
        /// </summary>
        private static readonly string[] CerSessionMarkerFiles =
        {
            "minidump.dmp",
            "minidump.dmp.zip",
            "rawdata-t1.pb",
            "graphic-data-t1.pb",
        };

        /// <summary>
        /// A folder counts as a session when any marker file sits directly in it, or when it holds
        /// a dialog_*.analytics file; subfolders are not searched.
        /// </summary>
        internal static bool IsCerSessionDirectory(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return false;
            }

            if (CerSessionMarkerFiles.Any(marker =>
                    !Path.IsPathRooted(marker)
                    && File.Exists(Path.Combine(directoryPath, Path.GetFileName(marker)))))
            {
                return true;
            }

            return Directory.GetFiles(directoryPath, "dialog_*.analytics", SearchOption.TopDirectoryOnly).Any();
        }

        /// <summary>
        /// Starts from the file's folder when given an existing file, otherwise treats the path as
        /// a folder, then walks up until a session folder is found. It stops and returns null at
        /// the root, where the parent is null or equal to the current path.
        /// </summary>
        internal static string TryResolveCerSessionDirectory(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }

            var directory = fullPath;
            if (File.Exists(directory))
            {
                directory = Path.GetDirectoryName(directory);
            }

            while (!string.IsNullOrWhiteSpace(directory))
            {
                if (IsCerSessionDirectory(directory))
                {
                    return directory;
                }

                var parent = Path.GetDirectoryName(directory);
                if (string.Equals(parent, directory, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                directory = parent;
            }

            return null;
        }

        /// <summary>
        /// The window is symmetric and inclusive: an anchor of 12:00 with a 5-minute window accepts
        /// 11:55 through 12:05, and the newest non-empty dump inside it wins.
        /// </summary>
        internal static string FindWerDumpNear(DateTime anchorUtc, TimeSpan window)
        {
            var directory = GetCrashDumpDirectory();
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var windowStartUtc = anchorUtc.Subtract(window);
            var windowEndUtc = anchorUtc.Add(window);
            return Directory.GetFiles(directory, WerDumpFilePattern, SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists
                    && info.Length > 0
                    && info.LastWriteTimeUtc >= windowStartUtc
                    && info.LastWriteTimeUtc <= windowEndUtc)
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Looks exactly two levels below the CER root (root, then a child folder, then the
        /// session), not deeper. It compares the folder's own last write time, which changes when
        /// entries are added to or removed from it, and keeps the newest match.
        /// </summary>
        internal static string FindCerSessionNear(DateTime anchorUtc, TimeSpan window)
        {
            var root = GetCerRootDirectory();
            if (!Directory.Exists(root))
            {
                return null;
            }

            var windowStartUtc = anchorUtc.Subtract(window);
            var windowEndUtc = anchorUtc.Add(window);
            DirectoryInfo best = null;
            foreach (var companyDir in Directory.GetDirectories(root))
            {
                foreach (var sessionDir in Directory.GetDirectories(companyDir))
                {
                    if (!IsCerSessionDirectory(sessionDir))
                    {
                        continue;
                    }

                    var info = new DirectoryInfo(sessionDir);
                    if (info.LastWriteTimeUtc < windowStartUtc || info.LastWriteTimeUtc > windowEndUtc)
                    {
                        continue;
                    }

                    if (best == null || info.LastWriteTimeUtc > best.LastWriteTimeUtc)
                    {
                        best = info;
                    }
                }
            }

            return best?.FullName;
        }

        /// <summary>
        /// Returns every matching non-empty log newest first, or an empty array when the folder is
        /// missing or nothing matches.
        /// </summary>
        internal static IReadOnlyList<string> FindAutoCadCrashLogsNear(DateTime anchorUtc, TimeSpan window)
        {
            var directory = GetAutoCadCrashLogDirectory();
            if (!Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            var windowStartUtc = anchorUtc.Subtract(window);
            var windowEndUtc = anchorUtc.Add(window);
            return Directory.GetFiles(directory, "ac$*.tmp", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists
                    && info.Length > 0
                    && info.LastWriteTimeUtc >= windowStartUtc
                    && info.LastWriteTimeUtc <= windowEndUtc)
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName)
                .ToArray();
        }

        /// <summary>
        /// Configured only when DumpType is 2, DumpFolder equals this crash dump directory ignoring
        /// case, and DumpCount is at least 1. GetValue expands REG_EXPAND_SZ values by default, so
        /// the comparison uses the expanded folder path.
        /// </summary>
        internal static bool IsConfigured()
        {
            using var key = Registry.LocalMachine.OpenSubKey(LocalDumpsRegistryPath, writable: false);
            if (key == null)
            {
                return false;
            }

            var dumpType = key.GetValue("DumpType");
            var dumpFolder = key.GetValue("DumpFolder");
            var dumpCount = key.GetValue("DumpCount");

            return dumpType != null
                && Convert.ToInt32(dumpType) == WerDumpTypeFull
                && dumpFolder != null
                && string.Equals(
                    dumpFolder.ToString(),
                    GetCrashDumpDirectory(),
                    StringComparison.OrdinalIgnoreCase)
                && dumpCount != null
                && Convert.ToInt32(dumpCount) >= 1;
        }

        /// <summary>
        /// Creates the dump folder before writing the key so WER has a target folder. Writing under
        /// HKLM fails without administrator rights.
        /// </summary>
        internal static void EnableForAcad()
        {
            var directory = GetCrashDumpDirectory();
            Directory.CreateDirectory(directory);

            using var key = Registry.LocalMachine.CreateSubKey(LocalDumpsRegistryPath);
            if (key == null)
            {
                throw new InvalidOperationException("Unable to create the Windows Error Reporting registry key.");
            }

            key.SetValue("DumpType", WerDumpTypeFull, RegistryValueKind.DWord);
            key.SetValue("DumpFolder", directory, RegistryValueKind.ExpandString);
            key.SetValue("DumpCount", WerDumpRetentionCount, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The runas verb with UseShellExecute asks for elevation through a UAC prompt;
        /// Process.Start throws Win32Exception if the user declines. The call does not wait for the
        /// elevated process to finish.
        /// </summary>
        internal static void LaunchElevatedEnableCommand(string executablePath)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = "--enable-wer",
                UseShellExecute = true,
                Verb = "runas",
            });
        }

        /// <summary>
        /// Under UAC, an administrator running without elevation is not reported in the
        /// Administrators role, so this returns false.
        /// </summary>
        internal static bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (identity == null)
            {
                return false;
            }

            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
