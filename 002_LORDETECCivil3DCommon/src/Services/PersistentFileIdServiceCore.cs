using System;
using System.Collections.Generic;
using System.IO;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Core, framework-agnostic implementation of PersistentFileIdService with
    /// consistent locking. This file avoids framework-specific types so it can
    /// be compiled and tested against .NET.
    /// </summary>
    public static class PersistentFileIdServiceCore
    {
        // For tests this can be swapped. Default uses a physical filesystem.
        private static readonly IFileSystem _realFs = new PhysicalFileSystem();
        /// <summary>
        /// Read and swapped without the lock, so ConfigureForTesting must not run while other
        /// threads are using the service.
        /// </summary>
        private static IFileSystem _fs = _realFs;
        private static Action<string> _log = _ => { };

        public static readonly string MemoryFilePath = Path.Combine(LoggerInitializer.GetBaseLogDirectory(), "ProjectIds.json");

        public static string? CurrentProjectId { get; set; } = null;

        private static readonly object _lock = new object();

        /// <summary>
        /// Loaded once, in the static initializer, from the file system in use at that moment,
        /// which is the physical one.
        /// </summary>
        private static Dictionary<string, string> _projectIdMemory = LoadMemory();
        private static string? _lastFoundDocPath = null;

        // Snapshot of production state saved by ConfigureForTesting so that
        // Restore() can put everything back where it was before the test started,
        // preventing test-run IDs from leaking into the production cache.
        private static Dictionary<string, string>? _savedMemorySnapshot = null;
        private static string? _savedCurrentProjectId = null;
        private static string? _savedLastFoundDocPath = null;

        // --- Testing hooks ---
        public static void ConfigureForTesting(IFileSystem fs, Action<string>? log = null)
        {
            _fs = fs ?? throw new ArgumentNullException(nameof(fs));
            _log = log ?? (_ => { });

            lock (_lock)
            {
                // Save current production state so RestoreProduction() can undo this.
                _savedMemorySnapshot = new Dictionary<string, string>(_projectIdMemory);
                _savedCurrentProjectId = CurrentProjectId;
                _savedLastFoundDocPath = _lastFoundDocPath;

                // Reset the in-memory cache so the test starts from a clean slate
                // regardless of what the real production file contained.
                CurrentProjectId = null;
                _lastFoundDocPath = null;
                // Reloads from the test file system so the cache reflects only the test's own
                // data.
                _projectIdMemory = LoadMemory(); // reads from _fs (now the mock)
            }
        }

        /// <summary>
        /// Restores the production file system, log sink, and in-memory ID cache
        /// that were in effect before ConfigureForTesting was called.
        /// Must be called in [TearDown] to prevent test-run project IDs from
        /// contaminating the production ProjectIds.json.
        /// </summary>
        public static void RestoreProduction()
        {
            // The file system and log sink are restored even when no snapshot was saved, for
            // example when ConfigureForTesting was never called.
            _fs = _realFs;
            _log = _ => { };

            lock (_lock)
            {
                if (_savedMemorySnapshot != null)
                {
                    _projectIdMemory = _savedMemorySnapshot;
                    CurrentProjectId = _savedCurrentProjectId;
                    _lastFoundDocPath = _savedLastFoundDocPath;
                    _savedMemorySnapshot = null;
                    _savedCurrentProjectId = null;
                    _savedLastFoundDocPath = null;
                }
            }
        }

        private static Dictionary<string, string> LoadMemory()
        {
            try
            {
                // Both a missing file and a corrupt file give an empty map, so the stored ids are
                // lost silently in memory and overwritten at the next save.
                if (!_fs.FileExists(MemoryFilePath))
                    return new Dictionary<string, string>();

                var json = _fs.ReadAllText(MemoryFilePath);
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                _log("Failed to load memory file: " + ex.Message);
                return new Dictionary<string, string>();
            }
        }

        private static void SaveMemory()
        {
            try
            {
                var dir = Path.GetDirectoryName(MemoryFilePath);
                if (dir != null)
                    _fs.CreateDirectory(dir);

                var json = JsonConvert.SerializeObject(_projectIdMemory, Formatting.Indented);
                // The plain, non-atomic write is used, so an interrupted save can leave a
                // truncated file that LoadMemory then treats as empty.
                _fs.WriteAllText(MemoryFilePath, json);
            }
            catch (Exception ex)
            {
                _log("Failed to save memory file: " + ex.Message);
            }
        }

        /// <summary>
        /// Despite the name, this method never creates or stores an id. On a miss it always returns
        /// an empty string; the only difference is whether a message is logged.
        /// </summary>
        public static string GetOrCreatePersistentFileId(string docPath, Action<string> writeMessage)
        {
            lock (_lock)
            {
                // Keys are exact case-sensitive paths, because the dictionary uses the default
                // comparer; a null docPath throws here.
                if (_projectIdMemory.TryGetValue(docPath, out var foundProjectId))
                {
                    // Logs "Found" only when the id or the path differs from the last lookup,
                    // which avoids a message on every call.
                    if (CurrentProjectId != foundProjectId || _lastFoundDocPath != docPath)
                    {
                        CurrentProjectId = foundProjectId;
                        writeMessage($"Found saved ProjectId '{foundProjectId}' for '{docPath}'");
                        _lastFoundDocPath = docPath;
                    }
                    else
                    {
                        CurrentProjectId = foundProjectId;
                    }
                    return foundProjectId;
                }

                if (string.IsNullOrWhiteSpace(CurrentProjectId))
                    return string.Empty;

                writeMessage($"No saved ProjectId for '{docPath}', returning current '{CurrentProjectId}'");
                return string.Empty;
            }
        }

        /// <summary>
        /// Ignores docPath and returns whichever project id was last found or set, which can belong
        /// to a different drawing.
        /// </summary>
        public static string GetPersistentFileId(string docPath, Action<string> writeMessage)
        {
            if (string.IsNullOrWhiteSpace(CurrentProjectId))
                return string.Empty;

            lock (_lock)
            {
                return CurrentProjectId;
            }
        }

        public static void SetPersistentFileId(string docPath, string projectId, Action<string> writeMessage)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                writeMessage("Cannot set an empty ProjectId.");
                return;
            }

            lock (_lock)
            {
                CurrentProjectId = projectId;
                _projectIdMemory[docPath] = projectId;
                // SaveMemory runs inside the lock so the file always matches the cache; a failed
                // save is only logged, and the id stays in memory.
                SaveMemory();
            }

            writeMessage($"Set ProjectId '{projectId}' for '{docPath}'");
        }

        public static void UpdateProjectId(string docPath, string projectId, Action<string> writeMessage)
        {
            // alias to SetPersistentFileId for clarity
            SetPersistentFileId(docPath, projectId, writeMessage);
        }

        /// <summary>
        /// Get the full path of the unclassified JSON file for the active drawing.
        /// </summary>
        public static string GetUnclassifiedProjectJsonPath(string docPath, Action<string> writeMessage)
        {
            if (docPath == null)
                return null;

            var fileId = GetOrCreatePersistentFileId(docPath, writeMessage);
            if (string.IsNullOrWhiteSpace(fileId))
                fileId = CurrentProjectId; // Use fallback

            if (string.IsNullOrWhiteSpace(fileId))
                return null;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string rootDir = Path.GetFileName("LORDETEC").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string productDir = Path.GetFileName("Civil3D").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string dataDir = Path.GetFileName("Data").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string storageDir = Path.Combine(appData, rootDir, productDir, dataDir);

            // Use generic fileKey without process type for IO layer
            var fileKey = fileId + "_unclassified.json";
            var sanitizedFileName = EnsureRelativeFileName(fileKey);
            return Path.Combine(storageDir, sanitizedFileName);
        }

        internal static string EnsureRelativeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "_unclassified.json";

            var name = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(name))
                return "_unclassified.json";

            // Keeps only the last path segment, so an id that contains separators cannot move the
            // file out of storageDir.
            return name.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    public sealed class PhysicalFileSystem : IFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);

        public string ReadAllText(string path) => File.ReadAllText(path);

        public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);

        /// <summary>
        /// The temporary file name gets a GUID so concurrent writers never collide; the finally
        /// block deletes it if the replace or move fails.
        /// </summary>
        public void WriteAllTextAtomic(string path, string contents)
        {
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tempPath, contents);
                if (File.Exists(path))
                {
                    // Use File.Replace to perform an atomic replace where supported.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    }
}
