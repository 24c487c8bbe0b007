using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Provides centralized initialization and configuration for logging
    /// </summary>
    public static class LoggerInitializer
    {
        /// <summary>
        /// Set once in the static constructor. If creating the directory fails, the type
        /// initializer fails and every later use throws.
        /// </summary>
        private static readonly string BaseLogDirectory;
        /// <summary>
        /// The number of archived files kept for each log name, newest first.
        /// </summary>
        private const int ArchivedLogsToKeep = 10;

        static LoggerInitializer()
        {
            try
            {
                // Logs live under the local application data folder
                BaseLogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDETEC", "Civil3D", "Logs");

                // Ensure log directory exists
                EnsureLogDirectoryExists();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Ensures the log directory exists
        /// </summary>
        private static void EnsureLogDirectoryExists()
        {
            if (!Directory.Exists(BaseLogDirectory))
            {
                Directory.CreateDirectory(BaseLogDirectory);
            }
        }

        /// <summary>
        /// Initializes a log file with proper headers and configuration
        /// </summary>
        public static string InitializeLogFile(string logFileName, bool clearInDebugMode = true)
        {
            try
            {
                // The directory is checked again in case it was removed after the type was first
                // loaded.
                EnsureLogDirectoryExists();
                string logFilePath = Path.Combine(BaseLogDirectory, logFileName);

                // Create header with environment info
                string header = CreateInitializationHeader(logFilePath);
                // Each run appends a new header to the existing file, and clearInDebugMode has no
                // effect here.
                File.AppendAllText(logFilePath, header);

                return logFilePath;
            }
            catch (Exception)
            {
                // If we can't create the file, throw an exception
                throw;
            }
        }

        /// <summary>
        /// Archives the existing log file with a timestamp suffix so a new run starts clean
        /// without destroying the previous log.
        /// </summary>
        private static void ArchivePreviousLog(string logFilePath)
        {
            try
            {
                if (!File.Exists(logFilePath))
                {
                    return;
                }

                // Skip empty files - nothing to archive
                var info = new FileInfo(logFilePath);
                if (info.Length == 0)
                {
                    return;
                }

                string directory = Path.GetDirectoryName(logFilePath);
                string name = Path.GetFileNameWithoutExtension(logFilePath);
                string extension = Path.GetExtension(logFilePath);

                if (string.IsNullOrEmpty(directory))
                {
                    return;
                }

                // For example, "X.log" last written at 14:03:22 on a given day becomes
                // "X.yyyyMMdd_HHmmss.log" with that time.
                string archivedName = $"{name}.{info.LastWriteTime:yyyyMMdd_HHmmss}{extension}";
                string archivedPath = Path.Combine(directory, archivedName);

                // In the unlikely event of a timestamp collision (sub-second rewrite), overwrite
                if (File.Exists(archivedPath))
                {
                    File.Delete(archivedPath);
                }

                File.Move(logFilePath, archivedPath);

                PruneArchivedLogs(directory, name, extension);
            }
            catch (IOException)
            {
                // If the file is locked by another process (e.g. another AutoCAD instance on the
                // same profile), just write new entries to it without archiving.
            }
            catch (UnauthorizedAccessException)
            {
                // Cannot archive, continue writing to the existing file.
            }
        }

        /// <summary>
        /// Removes the oldest archived logs for a given log family, keeping
        /// the most recent <see cref="ArchivedLogsToKeep"/> entries.
        /// </summary>
        private static void PruneArchivedLogs(string directory, string name, string extension)
        {
            try
            {
                var info = new DirectoryInfo(directory);
                // The "name.*ext" pattern does not match the live "name.ext" file, so only
                // archives are counted.
                FileInfo[] archives = info.GetFiles($"{name}.*{extension}");

                if (archives.Length <= ArchivedLogsToKeep)
                {
                    return;
                }

                // Sorted newest first, so the files from index 10 onward are the older ones to
                // delete.
                Array.Sort(archives, (left, right) => right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc));

                for (int i = ArchivedLogsToKeep; i < archives.Length; i++)
                {
                    try
                    {
                        archives[i].Delete();
                    }
                    catch (IOException)
                    {
                        // Skip files that are currently in use
                    }
                }
            }
            catch (IOException)
            {
                // Best-effort cleanup only
            }
            catch (UnauthorizedAccessException)
            {
                // Best-effort cleanup only
            }
        }

        /// <summary>
        /// Creates a standard header for log files with environment info
        /// </summary>
        private static string CreateInitializationHeader(string logFilePath)
        {
            int processId = Process.GetCurrentProcess().Id;
            string currentDirectory = Directory.GetCurrentDirectory();
            string executionPath = Assembly.GetExecutingAssembly().Location;

            // The environment label is fixed text and does not reflect the real build
            // configuration.
            return $"=================================================\n" +
                   $"Log Initialized: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n" +
                   $"Process ID: {processId}\n" +
                   $"Log Path: {logFilePath}\n" +
                   $"Current Directory: {currentDirectory}\n" +
                   $"Assembly Location: {executionPath}\n" +
                   $"Environment: Production\n" +
                   $"=================================================\n";
        }

        /// <summary>
        /// Gets the base directory for log files
        /// </summary>
        public static string GetBaseLogDirectory()
        {
            return BaseLogDirectory;
        }
    }
} 
