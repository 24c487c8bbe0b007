/*
 * Handles desktop requests about testing files: it reports installed Civil 3D versions, the host's
 * year and the automation worker id, it enrolls the automation worker, and it downloads a single
 * DWG and opens it in a chosen Civil 3D version. A download is written to the testing-files
 * directory. It then opens in a running acad session of the same executable through COM, or else
 * starts a new acad process. Every request method answers with a JObject whose status is "success"
 * or "error". The registry and COM helpers match a session to an install by comparing full
 * executable paths, case-insensitively, after extracting the path from the COM server command.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal sealed class DesktopTestingFilesBridge
    {
        /// <summary>
        /// A single static client is shared by all instances, so downloads do not create a new
        /// client per request.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Year of the Civil 3D session hosting this bridge. When it is null, a running session of
        /// any selected year may receive the file.
        /// </summary>
        private readonly int? _currentCivilYear;
        /// <summary>
        /// May be null. Enrollment then fails with an error, and the context payload reports a null
        /// worker id.
        /// </summary>
        private readonly IDesktopAutomationWorker _automationWorker;

        internal DesktopTestingFilesBridge(int? currentCivilYear = null, IDesktopAutomationWorker automationWorker = null)
        {
            _currentCivilYear = currentCivilYear;
            _automationWorker = automationWorker;
        }

        /// <summary>
        /// Installs are detected again on every call, so the list follows the machine's current
        /// state.
        /// </summary>
        internal JObject BuildContextPayload()
        {
            var versions = new JArray(Civil3DInstallDetector.DetectInstalled().Select(version => new JObject
            {
                ["year"] = version.Year,
                ["label"] = version.Label
            }));
            return new JObject
            {
                ["installedCivilVersions"] = versions,
                ["currentCivilYear"] = _currentCivilYear,
                ["automationWorkerId"] = _automationWorker?.WorkerId,
                ["machineName"] = Environment.MachineName
            };
        }

        /// <summary>
        /// Missing input is checked before worker availability, so blank fields give that error
        /// even when no worker exists. Exceptions from Enroll are not caught.
        /// </summary>
        internal JObject EnrollAutomationWorker(JObject payload)
        {
            var workerId = payload?["workerId"]?.Value<string>();
            var token = payload?["token"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(workerId) || string.IsNullOrWhiteSpace(token))
                return Error("Worker id and token are required.");
            if (_automationWorker == null)
                return Error("Desktop automation worker is unavailable.");

            _automationWorker.Enroll(workerId, token);
            return new JObject
            {
                ["status"] = "success",
                ["workerId"] = workerId
            };
        }

        /// <summary>
        /// Each validation failure returns an error object in the order checked. Network errors,
        /// non-success HTTP status and file-write failures are not caught and propagate to the
        /// caller.
        /// </summary>
        internal async Task<JObject> DownloadAndLaunchAsync(JObject payload)
        {
            if (payload == null)
                return Error("Missing test request.");

            var civilYear = payload["civilYear"]?.Value<int?>();
            var files = payload["files"] as JArray;
            // Exactly one file entry is required; for example, a two-element files array is
            // rejected even if both entries are DWGs.
            if (civilYear == null || files == null || files.Count != 1)
                return Error("Select one DWG file and one Civil 3D version.");

            var selectedCivilYear = civilYear.Value;
            var file = files[0] as JObject;
            if (file == null)
                return Error("Invalid testing file request.");

            // Accepts either the camelCase or the snake_case key, and compares case-insensitively,
            // so "DWG" passes.
            var fileType = file["fileType"]?.Value<string>() ?? file["file_type"]?.Value<string>();
            if (!string.Equals(fileType, "dwg", StringComparison.OrdinalIgnoreCase))
                return Error("Only DWG testing files can be opened in Civil 3D.");

            var install = Civil3DInstallDetector.DetectInstalled()
                .FirstOrDefault(version => version.Year == selectedCivilYear);
            if (install == null)
                return Error($"Civil 3D {selectedCivilYear} is not installed.");

            var downloadUrl = file["downloadUrl"]?.Value<string>();
            var suggestedFilename = file["suggestedFilename"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(downloadUrl))
                return Error("Missing download URL.");

            // The sanitized name can match an earlier download, and WriteAllBytes then overwrites
            // that file.
            var localPath = BuildDownloadPath(DesktopHostPaths.GetTestingFilesDirectoryPath(), suggestedFilename);
            var bytes = await HttpClient.GetByteArrayAsync(downloadUrl).ConfigureAwait(false);
            File.WriteAllBytes(localPath, bytes);
            // A non-null result from the launch is an error object and is returned instead of
            // success.
            var launchResult = LaunchTestingFile(localPath, install);
            if (launchResult != null)
                return launchResult;

            return new JObject
            {
                ["status"] = "success",
                ["localPath"] = localPath,
                ["message"] = $"Opened in {install.Label}."
            };
        }

        /// <summary>
        /// Returns null on success. It returns an error only when a matching session is running but
        /// will not take the file; a failing Process.Start throws.
        /// </summary>
        internal JObject LaunchTestingFile(string localPath, Civil3DInstallation install)
        {
            // Example: the selected year is 2024 and acad for 2024 is running. With a host year of
            // 2024 or null, the file goes into that session. With a host year of 2023, a new
            // process starts instead.
            if (ShouldOpenIntoRunningCivil(install.Year, _currentCivilYear, IsAcadProcessRunning(install.AcadPath)))
            {
                if (!TryOpenInRunningCivil(localPath, install))
                    return Error($"Civil 3D {install.Year} is already running, but DesktopHost could not open the DWG in that session.");

                return null;
            }

            // Starts the install's acad executable with the quoted local path as its only
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = install.AcadPath,
                Arguments = Quote(localPath),
                UseShellExecute = true
            });

            return null;
        }

        internal static bool ShouldOpenIntoRunningCivil(
            int selectedCivilYear,
            int? currentCivilYear,
            bool selectedVersionRunning)
        {
            // True only when the selected version's process is running and the host year is
            // unknown or equal to it; for example (2025, null, true) gives true, while (2025,
            // 2024, true) gives false.
            return selectedVersionRunning
                && (currentCivilYear == null || currentCivilYear.Value == selectedCivilYear);
        }

        /// <summary>
        /// Tries each candidate progID in turn. A missing active object, a path mismatch or a
        /// failing Open moves on to the next one. The finally block releases the COM reference
        /// after every attempt, including a continue or a return.
        /// </summary>
        private static bool TryOpenInRunningCivil(string localPath, Civil3DInstallation install)
        {
            foreach (var progId in GetAutoCadProgIdsForAcadPath(install.AcadPath))
            {
                object application = null;
                try
                {
                    application = GetActiveComObject(progId);
                    // Skips a registered running object that belongs to a different install folder
                    // than the selected one.
                    if (!ComApplicationMatchesAcadPath(application, install.AcadPath))
                        continue;

                    // Late-bound COM calls. Making the application visible lets the user see the
                    // opened drawing.
                    dynamic app = application;
                    app.Visible = true;
                    app.Documents.Open(localPath);
                    return true;
                }
                catch (Exception)
                {
                    continue;
                }
                finally
                {
                    if (application != null && Marshal.IsComObject(application))
                        Marshal.ReleaseComObject(application);
                }
            }

            return false;
        }

        internal static string[] GetAutoCadProgIdsForAcadPath(string acadPath)
        {
            // Scans HKCR for keys beginning with AutoCAD.Application and follows each key's CLSID
            // to its LocalServer32 command. It keeps the keys whose server executable is acadPath.
            var progIds = new List<string>();
            foreach (var candidate in Registry.ClassesRoot.GetSubKeyNames())
            {
                if (!candidate.StartsWith("AutoCAD.Application", StringComparison.OrdinalIgnoreCase))
                    continue;

                using (var clsidKey = Registry.ClassesRoot.OpenSubKey(candidate + "\\CLSID"))
                {
                    var clsid = clsidKey?.GetValue(null) as string;
                    if (string.IsNullOrWhiteSpace(clsid))
                        continue;

                    using (var serverKey = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32"))
                    {
                        var serverCommand = serverKey?.GetValue(null) as string;
                        if (ServerCommandUsesAcadPath(serverCommand, acadPath))
                            progIds.Add(candidate);
                    }
                }
            }

            // Duplicates are removed ignoring case. The stable sort moves the unversioned
            // "AutoCAD.Application" after every versioned progID, so versioned ones are tried
            // first.
            return progIds
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(progId => string.Equals(progId, "AutoCAD.Application", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ToArray();
        }

        internal static bool ServerCommandUsesAcadPath(string serverCommand, string acadPath)
        {
            var executablePath = ExtractExecutablePath(serverCommand);
            // Both paths are normalized with GetFullPath and compared ignoring case; a blank value
            // on either side gives false.
            return !string.IsNullOrWhiteSpace(executablePath)
                && !string.IsNullOrWhiteSpace(acadPath)
                && string.Equals(Path.GetFullPath(executablePath), Path.GetFullPath(acadPath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Examples: "\"C:\\A\\acad.exe\" /Automation" gives C:\A\acad.exe. Unquoted
        /// "C:\\A\\acad.exe /Automation" is cut just after ".exe". Text without ".exe" is returned
        /// trimmed but whole.
        /// </summary>
        internal static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return null;

            var trimmed = command.Trim();
            if (trimmed.StartsWith("\"", StringComparison.Ordinal))
            {
                var closingQuote = trimmed.IndexOf('"', 1);
                // A missing closing quote (IndexOf gives -1) or an empty quoted pair (closing
                // quote at index 1) both yield null.
                if (closingQuote <= 1)
                    return null;
                return trimmed.Substring(1, closingQuote - 1);
            }

            var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeIndex < 0)
                return trimmed;

            return trimmed.Substring(0, exeIndex + 4);
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into a thrown exception, so the COM lookups
        /// report failure by throwing.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void CLSIDFromProgID(string lpszProgID, out Guid pclsid);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(
            ref Guid rclsid,
            IntPtr pvReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// Maps the progID to its CLSID and then fetches the registered running instance; it throws
        /// when none is active.
        /// </summary>
        private static object GetActiveComObject(string progId)
        {
            CLSIDFromProgID(progId, out var clsid);
            GetActiveObject(ref clsid, IntPtr.Zero, out var application);
            return application;
        }

        private static bool ComApplicationMatchesAcadPath(object application, string acadPath)
        {
            try
            {
                dynamic app = application;
                // Path is read as the application's folder. Appending acad.exe gives an executable
                // path that the server-command comparison can check; any COM or binder failure
                // returns false.
                var applicationPath = app.Path as string ?? string.Empty;
                return ServerCommandUsesAcadPath(Path.Combine(applicationPath, "acad.exe"), acadPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds processes by the name "acad" and matches them on the full path of the main module.
        /// A process whose module cannot be read, for example one that has exited or is denied, is
        /// skipped.
        /// </summary>
        private static bool IsAcadProcessRunning(string acadPath)
        {
            if (string.IsNullOrWhiteSpace(acadPath))
                return false;

            var expectedPath = Path.GetFullPath(acadPath);
            foreach (var process in Process.GetProcessesByName("acad"))
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, expectedPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException || ex is Win32Exception)
                {
                }
                finally
                {
                    // Disposes each enumerated process handle after it is checked.
                    process.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Example: "..\\docs\\site plan.pdf" becomes "site plan.dwg". A null or blank name becomes
        /// "testing-file.dwg". A blank directory throws ArgumentException.
        /// </summary>
        internal static string BuildDownloadPath(string directoryPath, string suggestedFilename)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
                throw new ArgumentException("Directory path is required.", nameof(directoryPath));

            // GetFileName drops any directory part, so only the last path segment of the suggested
            // name is used.
            var filename = Path.GetFileName(suggestedFilename ?? string.Empty);
            if (string.IsNullOrWhiteSpace(filename))
                filename = "testing-file.dwg";

            foreach (var invalid in Path.GetInvalidFileNameChars())
                filename = filename.Replace(invalid, '_');

            // "plan.DWG" is kept as it is, "plan" becomes "plan.dwg", and "plan.dwg.zip" becomes
            // "plan.dwg".
            if (!string.Equals(Path.GetExtension(filename), ".dwg", StringComparison.OrdinalIgnoreCase))
                filename = Path.GetFileNameWithoutExtension(filename) + ".dwg";

            return DesktopHostPaths.CombineUnder(directoryPath, filename);
        }

        /// <summary>
        /// Shared shape of every failure result: status "error" plus a user-facing message.
        /// </summary>
        private static JObject Error(string message)
        {
            return new JObject
            {
                ["status"] = "error",
                ["message"] = message
            };
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash; null
        /// becomes an empty quoted pair.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
