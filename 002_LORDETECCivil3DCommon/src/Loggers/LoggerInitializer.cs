using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Handles initialization of log files with appropriate structure and headers
    /// </summary>
    public static class LoggerInitializer
    {
        private static readonly string BaseLogDirectory;

        // Number of dated archives (".<yyyyMMdd_HHmmss>.log") retained per log type.
        private const int ArchivedLogsToKeep = 10;

        static LoggerInitializer()
        {
            try
            {
                // Logs are kept per user under LocalApplicationData, in LORDETEC\Civil3D\Logs.
                BaseLogDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs");

                EnsureLogDirectoryExists();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void EnsureLogDirectoryExists()
        {
            if (!Directory.Exists(BaseLogDirectory)) Directory.CreateDirectory(BaseLogDirectory);
        }

        /// <summary>
        /// Initializes a log file by appending an initialization header
        /// </summary>
        public static string InitializeLogFile(string logFileName, bool clearInDebugMode = true)
        {
            try
            {
                // The directory is checked again here in case it was removed after start-up.
                EnsureLogDirectoryExists();
                var logFilePath = Path.Combine(BaseLogDirectory, logFileName);

                var logHeader = CreateInitializationHeader(logFilePath);
                // The file is appended to and never truncated here, so earlier runs stay in the
                // same file.
                File.AppendAllText(logFilePath, logHeader);

                return logFilePath;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Archives the previous run's log to a timestamped file (<c>&lt;name&gt;.&lt;timestamp&gt;.log</c>)
        /// instead of deleting it, then prunes old archives. Archive cleanup is best-effort.
        /// </summary>
        private static void ArchivePreviousLog(string logFilePath)
        {
            try
            {
                // A missing or empty log is not archived, so no empty archive files are made.
                if (!File.Exists(logFilePath) || new FileInfo(logFilePath).Length == 0) return;

                var directory = Path.GetDirectoryName(logFilePath);
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(logFilePath);
                var extension = Path.GetExtension(logFilePath);
                if (string.IsNullOrEmpty(directory)) return;

                // Archive under the file's own last-write time so an archive reflects
                // when that run actually wrote, not when this one is starting.
                var archivePath = Path.Combine(directory,
                    $"{nameWithoutExtension}.{File.GetLastWriteTime(logFilePath):yyyyMMdd_HHmmss}{extension}");
                // If an archive already has this timestamp, it is replaced, since File.Move fails
                // when the target exists.
                if (File.Exists(archivePath)) File.Delete(archivePath);
                File.Move(logFilePath, archivePath);

                PruneArchivedLogs(directory, nameWithoutExtension, extension);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void PruneArchivedLogs(string directory, string name, string extension)
        {
            try
            {
                var archives = new DirectoryInfo(directory)
                    .GetFiles(name + ".*" + extension);
                if (archives.Length <= ArchivedLogsToKeep) return;

                // Sorted newest first, so every index from ArchivedLogsToKeep onward is an older
                // archive to delete.
                Array.Sort(archives,
                    (left, right) => right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc));
                for (int i = ArchivedLogsToKeep; i < archives.Length; i++)
                {
                    // A file that cannot be deleted is skipped so the rest are still pruned.
                    try { archives[i].Delete(); }
                    catch (IOException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Creates header information for the log file
        /// </summary>
        private static string CreateInitializationHeader(string logFilePath)
        {
            var processId = Process.GetCurrentProcess().Id;
            var currentDirectory = Directory.GetCurrentDirectory();
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;

            // Lines end with a plain "\n" on every platform, not Environment.NewLine.
            return $"=================================================\n" +
                   $"Log Initialized: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n" +
                   $"Process ID: {processId}\n" +
                   $"Log Path: {logFilePath}\n" +
                   $"Current Directory: {currentDirectory}\n" +
                   $"Assembly Location: {assemblyLocation}\n" +
                   $"Environment: Production\n" +
                   $"=================================================\n";
        }

        /// <summary>
        /// Gets the base log directory path
        /// </summary>
        public static string GetBaseLogDirectory()
        {
            return BaseLogDirectory;
        }
    }
}
