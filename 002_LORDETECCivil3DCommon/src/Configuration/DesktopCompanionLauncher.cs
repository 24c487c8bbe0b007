/*
 * Starts, detects and stops a separate DesktopHost companion process. The executable is found by
 * ResolveDesktopHostExecutablePath, which tries the installed path first, then the Debug and
 * Release build outputs under a solution folder found by walking up from this assembly's
 * directory. EnsureStarted and LaunchRoute pass route flags. The local-development start passes
 * this process id as owner and records, in two static fields, that it launched the companion and
 * that it wrote the local frontend flag file. StopForLocalDevelopment reads those fields to send a
 * shutdown command and delete the flag. Failures are logged, and the local-development start also
 * shows them in a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Configuration
{
    internal static class DesktopCompanionLauncher
    {
        private const string ProcessName = "LORDETEC.Civil3D.DesktopHost";
        private const string ExecutableFileName = "LORDETEC.Civil3D.DesktopHost.exe";
        private const string SolutionFileName = "LORDETEC.Civil3D.sln";
        private const string DevStartupArgument = "--dev-startup";
        private const string OwnerProcessIdArgument = "--owner-pid";
        private const string ShutdownArgument = "--shutdown";

        internal const string OpenTestingFilesArgument = "--open-testing-files";
        internal const string CivilYearArgument = "--civil-year";
        /// <summary>
        /// Set only after this process has launched the companion in development mode;
        /// StopForLocalDevelopment sends --shutdown only while it is true.
        /// </summary>
        private static bool _launchedForCurrentSession;
        /// <summary>
        /// True once the local frontend flag file has been written, so StopForLocalDevelopment
        /// still deletes the flag when the companion was already running and was not launched here.
        /// </summary>
        private static bool _localFrontendOverrideEnabledForCurrentSession;

        /// <summary>
        /// Returns when a matching companion is already running; otherwise it starts one with
        /// --ensure-started and no owner pid. Any exception, including the FileNotFoundException
        /// LaunchRoute throws when no executable is found, is logged and swallowed.
        /// </summary>
        internal static void EnsureStarted()
        {
            try
            {
                if (IsCompanionRunning())
                {
                    return;
                }

                LaunchRoute("--ensure-started");
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Could not start desktop companion",
                    ex);
            }
        }

        internal static void EnsureStartedForLocalDevelopment()
        {
            try
            {
                // The flag file is written before the running check, so the local frontend
                // override applies whether or not this call launches the process.
                SetLocalFrontendOverrideEnabled(true);

                if (IsCompanionRunning())
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[DesktopHost] Desktop companion already running; skipping auto-launch.",
                        null);
                    return;
                }

                var executablePath = ResolveDesktopHostExecutablePath();
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    ReportFailure(
                        "LORDETEC Desktop Companion was not found.\n\n" +
                        "Build LORDETEC.Civil3D.DesktopHost, then rebuild your Civil 3D plugin in a Debug configuration. " +
                        "The plugin build copies the tray app to:\n" +
                        DesktopHostPaths.GetInstalledDesktopHostExecutablePath());
                    return;
                }

                // The arguments become the dev flag plus the owner pid, for example "--dev-startup
                // --owner-pid 4120" when this process id is 4120.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = BuildOwnedArgumentList(DevStartupArgument),
                    UseShellExecute = true,
                };

                Process.Start(startInfo);
                // Recorded only after Process.Start returns without throwing, so a failed launch
                // does not later trigger a shutdown command.
                _launchedForCurrentSession = true;
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Launched desktop companion for local development: " + executablePath,
                    null);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Failed to auto-launch desktop companion",
                    ex);
                ReportFailure("Failed to launch the LORDETEC Desktop Companion.\n\n" + ex.Message);
            }
        }

        /// <summary>Elevated HKLM registration for AutoCAD full crash dumps (UAC prompt).</summary>
        internal static void LaunchEnableCrashCapture()
        {
            // Throws when no candidate executable exists; unlike EnsureStarted, failures propagate
            // to the caller.
            var executablePath = ResolveDesktopHostExecutablePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new FileNotFoundException(
                    "Could not locate LORDETEC.Civil3D.DesktopHost.exe. Build DesktopHost, then rebuild your Civil 3D plugin in Debug.");
            }

            DesktopCrashDumpConfigurator.LaunchElevatedEnableCommand(executablePath);
        }

        /// <summary>
        /// Rejects flags that do not start with "--" before resolving the executable, and throws
        /// FileNotFoundException when no candidate exists. With civilYear 2025 and
        /// "--ensure-started", the arguments are "--ensure-started --civil-year 2025".
        /// </summary>
        internal static void LaunchRoute(string primaryFlag, int? civilYear = null)
        {
            if (string.IsNullOrWhiteSpace(primaryFlag) || !primaryFlag.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Route flag must be a command-line flag.", nameof(primaryFlag));
            }

            var executablePath = ResolveDesktopHostExecutablePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new FileNotFoundException(
                    "The LORDETEC Desktop Companion is missing. Reinstall LORDETEC to sign in.");
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = BuildRouteArgumentList(primaryFlag, civilYear),
                UseShellExecute = true,
            };

            Process.Start(startInfo);
        }

        /// <summary>
        /// Counts a process only when its name matches and its main module path equals the resolved
        /// executable path, ignoring case, so copies at other paths are not counted. When no
        /// executable resolves, the comparison is against null and the result is false.
        /// </summary>
        internal static bool IsCompanionRunning()
        {
            var executablePath = ResolveDesktopHostExecutablePath();
            var running = false;

            foreach (var process in Process.GetProcessesByName(ProcessName))
            {
                // Each Process returned by GetProcessesByName holds a handle, so each one is
                // disposed, even when reading its module throws.
                using (process)
                {
                    try
                    {
                        // |= keeps the loop running after a match so every remaining process is
                        // still disposed.
                        running |= string.Equals(
                            process.MainModule.FileName,
                            executablePath,
                            StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Win32Exception)
                    {
                        // Elevated/unrelated instances can deny path inspection.
                    }
                    catch (InvalidOperationException)
                    {
                        // Process exited while inspecting.
                    }
                }
            }

            return running;
        }

        /// <summary>
        /// Returns at once unless this session launched the companion or wrote the flag. The
        /// finally block clears both session fields and deletes the flag file in every case,
        /// including the early return when the executable can't be resolved.
        /// </summary>
        internal static void StopForLocalDevelopment()
        {
            if (!_launchedForCurrentSession && !_localFrontendOverrideEnabledForCurrentSession)
            {
                return;
            }

            try
            {
                if (_launchedForCurrentSession)
                {
                    var executablePath = ResolveDesktopHostExecutablePath();
                    if (string.IsNullOrWhiteSpace(executablePath))
                    {
                        WebView2InitLogger.Instance.LogMessage(
                            "[DesktopHost] Skipped local development shutdown because the DesktopHost executable could not be resolved.",
                            null);
                        return;
                    }

                    // The shutdown is requested by starting the executable again with --shutdown
                    // and this process id, not by killing the running process.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        Arguments = BuildOwnedArgumentList(ShutdownArgument),
                        UseShellExecute = true,
                    };

                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Failed to stop desktop companion for local development",
                    ex);
            }
            finally
            {
                _launchedForCurrentSession = false;
                SetLocalFrontendOverrideEnabled(false);
            }
        }

        /// <summary>
        /// Returns the full path of the first candidate that exists, or null. Candidates that are
        /// malformed or too long are logged and skipped rather than ending the search.
        /// </summary>
        internal static string ResolveDesktopHostExecutablePath()
        {
            foreach (var candidate in GetCandidateExecutablePaths())
            {
                try
                {
                    var fullPath = Path.GetFullPath(candidate);
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
                catch (Exception ex) when (
                    ex is ArgumentException ||
                    ex is NotSupportedException ||
                    ex is PathTooLongException ||
                    ex is IOException)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[DesktopHost] Ignoring invalid DesktopHost candidate path " + candidate,
                        ex);
                }
            }

            return null;
        }

        /// <summary>
        /// MessageBox.Show blocks until the user closes the warning box.
        /// </summary>
        internal static void ReportFailure(string message)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] " + message, null);
            MessageBox.Show(
                message,
                "LORDETEC Desktop Companion",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// The list order sets the priority: the installed path, then Debug, then Release. With a
        /// solution root of C:\src, the Debug candidate is
        /// C:\src\LORDETEC.Civil3D.DesktopHost\bin\Debug\LORDETEC.Civil3D.DesktopHost.exe.
        /// </summary>
        private static IEnumerable<string> GetCandidateExecutablePaths()
        {
            var candidates = new List<string>();
            candidates.Add(DesktopHostPaths.GetInstalledDesktopHostExecutablePath());

            var solutionRoot = FindSolutionRootFromAssembly();
            if (!string.IsNullOrWhiteSpace(solutionRoot))
            {
                candidates.Add(Path.Combine(
                    solutionRoot,
                    ProcessName,
                    "bin",
                    "Debug",
                    ExecutableFileName));
                candidates.Add(Path.Combine(
                    solutionRoot,
                    ProcessName,
                    "bin",
                    "Release",
                    ExecutableFileName));
            }

            return candidates;
        }

        /// <summary>
        /// Walks up the parent directories until one contains LORDETEC.Civil3D.sln. At the drive
        /// root Path.GetDirectoryName returns null, which ends the loop with a null result.
        /// </summary>
        private static string FindSolutionRootFromAssembly()
        {
            var assemblyDirectory = Path.GetDirectoryName(typeof(DesktopCompanionLauncher).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                return null;
            }

            var current = assemblyDirectory;
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (File.Exists(Path.Combine(current, SolutionFileName)))
                {
                    return current;
                }

                current = Path.GetDirectoryName(current);
            }

            return null;
        }

        private static string BuildOwnedArgumentList(string primaryFlag)
        {
            return primaryFlag + " " + OwnerProcessIdArgument + " " +
                Process.GetCurrentProcess().Id.ToString();
        }

        /// <summary>
        /// Route launches carry no owner pid, unlike the local-development launch and shutdown.
        /// </summary>
        private static string BuildRouteArgumentList(string primaryFlag, int? civilYear)
        {
            if (!civilYear.HasValue)
            {
                return primaryFlag;
            }

            return primaryFlag + " " + CivilYearArgument + " " + civilYear.Value.ToString();
        }

        /// <summary>
        /// Enabling writes the UTC time in round-trip "o" format and this process id on separate
        /// lines, and sets the session field only after the write succeeds. Disabling deletes the
        /// file if it exists and clears the field in finally, even when the delete fails.
        /// </summary>
        private static void SetLocalFrontendOverrideEnabled(bool enabled)
        {
            var flagPath = DesktopHostPaths.GetUseLocalFrontendFlagPath();

            try
            {
                if (enabled)
                {
                    var payload =
                        DateTime.UtcNow.ToString("o") + Environment.NewLine +
                        Process.GetCurrentProcess().Id.ToString();
                    File.WriteAllText(flagPath, payload);
                    _localFrontendOverrideEnabledForCurrentSession = true;
                    return;
                }

                if (File.Exists(flagPath))
                {
                    File.Delete(flagPath);
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Failed to update local frontend override flag",
                    ex);
            }
            finally
            {
                if (!enabled)
                {
                    _localFrontendOverrideEnabledForCurrentSession = false;
                }
            }
        }
    }
}
