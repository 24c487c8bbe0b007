/*
 * Persists a case-insensitive map from full drawing path to a GUID string in "N" form, 32 hex
 * digits, in a JSON file shared by several processes. Each read or write takes the instance lock
 * and then a named system mutex, reloads the file into the in-memory dictionary, changes it, and
 * writes the whole map back. This way the file decides the state between processes. Empty,
 * relative or unresolvable paths never get an entry. Load and Save log their failures and rethrow
 * them to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    public sealed class DrawingSessionIdentityStore
    {
        /// <summary>
        /// The mutex name serializes file access between processes; the timeout bounds the wait
        /// before WithProcessLock throws a TimeoutException.
        /// </summary>
        private const string ProcessMutexName = "LORDETEC.Civil3D.DrawingSessionIdentityStore";
        private static readonly TimeSpan ProcessMutexTimeout = TimeSpan.FromSeconds(10);
        private readonly IFileSystem _fileSystem;
        private readonly string _memoryFilePath;
        private readonly Action<string> _log;
        private readonly Dictionary<string, string> _identities;
        private readonly object _lock = new();

        public DrawingSessionIdentityStore(IFileSystem fileSystem, string memoryFilePath, Action<string>? log = null)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _memoryFilePath = memoryFilePath ?? throw new ArgumentNullException(nameof(memoryFilePath));
            _log = log ?? (_ => { });
            // The file is read at construction, and Load rethrows, so an unreadable or malformed
            // file makes the constructor throw.
            _identities = Load();
        }

        public string GetOrCreate(string drawingPath)
        {
            string? normalizedPath = NormalizeSavedDrawingPath(drawingPath);
            if (normalizedPath is null)
            {
                // Paths that can't be normalized get a fresh GUID that is never stored, so the
                // same unsaved drawing gets a different value on each call.
                return Guid.NewGuid().ToString("N");
            }

            lock (_lock)
            {
                return WithProcessLock(() =>
                {
                    // Reloading before the lookup lets an entry written by another process be
                    // reused instead of a second GUID being minted for the same path.
                    MergePersistedIdentities();
                    // A stored value that doesn't parse as a GUID counts as missing and is
                    // replaced. A parsed one is returned in "N" form, so a hyphenated stored GUID
                    // comes back as 32 hex digits with no hyphens.
                    if (_identities.TryGetValue(normalizedPath, out string? existingIdentity)
                        && Guid.TryParse(existingIdentity, out Guid existingGuid))
                    {
                        return existingGuid.ToString("N");
                    }

                    string identity = Guid.NewGuid().ToString("N");
                    _identities[normalizedPath] = identity;
                    Save();
                    return identity;
                });
            }
        }

        public bool Move(string? previousDrawingPath, string? currentDrawingPath, string identity)
        {
            string? normalizedCurrentPath = NormalizeSavedDrawingPath(currentDrawingPath);
            // Returns false without touching the file when the target path can't be normalized or
            // the identity isn't a GUID.
            if (normalizedCurrentPath is null || !Guid.TryParse(identity, out Guid identityGuid))
            {
                return false;
            }

            string normalizedIdentity = identityGuid.ToString("N");
            string? normalizedPreviousPath = NormalizeSavedDrawingPath(previousDrawingPath);

            lock (_lock)
            {
                return WithProcessLock(() =>
                {
                    MergePersistedIdentities();
                    // The old key is removed only when it differs from the new path and still maps
                    // to this identity. For example, C:\a.dwg→X saved as C:\b.dwg drops a and sets
                    // b→X. If another process had pointed a at Y, a stays.
                    if (normalizedPreviousPath is not null
                        && !string.Equals(normalizedPreviousPath, normalizedCurrentPath, StringComparison.OrdinalIgnoreCase)
                        && _identities.TryGetValue(normalizedPreviousPath, out string? previousIdentity)
                        && string.Equals(previousIdentity, normalizedIdentity, StringComparison.OrdinalIgnoreCase))
                    {
                        _identities.Remove(normalizedPreviousPath);
                    }

                    // The file is written and true returned even when the path already held this
                    // identity.
                    _identities[normalizedCurrentPath] = normalizedIdentity;
                    Save();
                    return true;
                });
            }
        }

        private T WithProcessLock<T>(Func<T> action)
        {
            // A new handle to the named mutex is opened per call and disposed at the end; passing
            // false means it is not owned until WaitOne succeeds.
            using var mutex = new Mutex(false, ProcessMutexName);
            bool lockTaken = false;
            try
            {
                try
                {
                    lockTaken = mutex.WaitOne(ProcessMutexTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex, left by an owner that ended without releasing it, still
                    // passes ownership to this thread, so it counts as taken and is released in
                    // finally.
                    lockTaken = true;
                }

                if (!lockTaken)
                {
                    throw new TimeoutException("Timed out waiting to persist drawing upload identities.");
                }

                return action();
            }
            finally
            {
                // Only an owned mutex may be released; ReleaseMutex on one not owned throws.
                if (lockTaken)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private void MergePersistedIdentities()
        {
            // The persisted file is authoritative; in-memory keys missing from the file are
            // dropped so entries removed by another process are not written back.
            Dictionary<string, string> persistedIdentities = Load();
            // Entries created earlier by this instance survive the clear only because each was
            // saved before the lock was released.
            _identities.Clear();
            foreach (var persistedIdentity in persistedIdentities)
            {
                _identities[persistedIdentity.Key] = persistedIdentity.Value;
            }
        }

        private Dictionary<string, string> Load()
        {
            try
            {
                if (!_fileSystem.FileExists(_memoryFilePath))
                {
                    // The ignore-case comparer makes paths that differ only in letter case share
                    // one identity.
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                string json = _fileSystem.ReadAllText(_memoryFilePath);
                var loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                // A file holding JSON null deserializes to null. The copy restores the ignore-case
                // comparer, which the deserialized dictionary lacks.
                return loaded == null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _log($"Failed to load drawing upload identities: {ex.Message}");
                throw;
            }
        }

        private void Save()
        {
            try
            {
                // The folder is created before writing so the first save on a machine without it
                // succeeds.
                string? directoryPath = Path.GetDirectoryName(_memoryFilePath);
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    _fileSystem.CreateDirectory(directoryPath);
                }

                string json = JsonConvert.SerializeObject(_identities, Formatting.Indented);
                _fileSystem.WriteAllTextAtomic(_memoryFilePath, json);
            }
            catch (Exception ex)
            {
                _log($"Failed to save drawing upload identities: {ex.Message}");
                throw;
            }
        }

        private static string? NormalizeSavedDrawingPath(string? drawingPath)
        {
            // The rooted check comes first. GetFullPath then resolves segments such as "..", and
            // trailing separators are trimmed so "C:\x\a.dwg\" and "C:\x\a.dwg" share a key. An
            // exception from GetFullPath yields null, the same as an unsaved drawing.
            if (string.IsNullOrWhiteSpace(drawingPath) || !Path.IsPathRooted(drawingPath))
            {
                return null;
            }

            try
            {
                return Path.GetFullPath(drawingPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
