namespace LORDETEC.Civil3D.Common.Services;

/// <summary>
/// Identity-safe migration of a prepared Lot Block handoff file into the project folder.
///
/// A later import only adopts the explicit snapshot whose contents hash it was given: it refuses
/// changed contents, and copies the verified bytes to the destination only when that snapshot is
/// not already there.
/// </summary>
public static class LotBlockHandoffFileMigration
{
    /// <summary>
    /// Reads every byte once, returning one exact contents hash for that materialization.
    /// </summary>
    public static string ReadSnapshotText(string path, out string snapshotHash)
    {
        // Hashing and decoding share this one byte array, so the returned text is exactly the
        // content the hash identifies; a second file read could see newer bytes.
        byte[] bytes = System.IO.File.ReadAllBytes(path);

        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            snapshotHash = FormatSnapshotHash(sha.ComputeHash(bytes));
        }

        using var buffer = new System.IO.MemoryStream(bytes, writable: false);
        // A byte-order mark selects the encoding; without one the reader's default encoding
        // applies. The hash covers the raw bytes, mark included.
        using var reader = new System.IO.StreamReader(buffer, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Computes a SHA-256 snapshot identity for one selected file.
    /// Returns null when no path is given or the file does not exist.
    /// </summary>
    public static string ComputeSnapshotHash(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return null;
        }

        // FileShare.Read lets other readers in while this hash runs, but a writer cannot open the
        // file until the stream is closed.
        using var stream = new System.IO.FileStream(
            path,
            System.IO.FileMode.Open,
            System.IO.FileAccess.Read,
            System.IO.FileShare.Read);
        using var sha = System.Security.Cryptography.SHA256.Create();
        return FormatSnapshotHash(sha.ComputeHash(stream));
    }

    private static string FormatSnapshotHash(byte[] hash)
    {
        // Lower-case hex with no separators: 32 hash bytes become 64 characters. Callers compare
        // these strings ordinally, so the format must match on both sides.
        return System.BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Assigns the project identifier to the exact snapshot that was opened and hashed.
    /// </summary>
    public static void AssignProjectId(
        string sourcePath,
        string destinationPath,
        string expectedSnapshotHash,
        System.Action persistProjectId)
    {
        if (persistProjectId == null)
        {
            throw new System.ArgumentNullException(nameof(persistProjectId));
        }

        // Reports whether this call wrote the destination. Only a file it wrote is removed on
        // failure; an identical snapshot that was already there is left alone.
        bool preparedSnapshot = PrepareProjectSnapshot(sourcePath, destinationPath, expectedSnapshotHash);

        try
        {
            persistProjectId();
        }
        catch
        {
            if (preparedSnapshot)
            {
                TryDeletePreparedSnapshot(destinationPath);
            }

            // The failure from persisting the id always reaches the caller, whether or not cleanup
            // ran.
            throw;
        }
    }

    /// <summary>
    /// Copies the source snapshot to the destination unless the destination already holds the
    /// expected snapshot byte-for-byte. Returns true only when a copy was made.
    /// </summary>
    public static bool PrepareProjectSnapshot(
        string sourcePath,
        string destinationPath,
        string expectedSnapshotHash)
    {
        // Source text that no longer matches the expected hash is refused before anything is
        // written. A missing source hashes to null and is refused as well.
        if (!string.Equals(
            ComputeSnapshotHash(sourcePath),
            expectedSnapshotHash,
            System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException(
                "The Civil 3D handoff changed while the project import was processing.");
        }

        // Source and destination are the same file, so nothing is copied. The comparison ignores
        // case, but differently written paths to the same file are not detected.
        if (string.Equals(sourcePath, destinationPath, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(
            ComputeSnapshotHash(destinationPath),
            expectedSnapshotHash,
            System.StringComparison.Ordinal))
        {
            return false;
        }

        System.IO.File.Copy(sourcePath, destinationPath, overwrite: true);

        // Hashing again after the copy catches a source that changed between the first check and
        // the copy.
        if (!string.Equals(
            ComputeSnapshotHash(destinationPath),
            expectedSnapshotHash,
            System.StringComparison.Ordinal))
        {
            TryDeletePreparedSnapshot(destinationPath);
            throw new System.InvalidOperationException(
                "The Civil 3D handoff changed while its project snapshot was being copied.");
        }

        return true;
    }

    public static void TryDeletePreparedSnapshot(string destinationPath)
    {
        try
        {
            System.IO.File.Delete(destinationPath);
        }
        catch
        {
            // Best-effort cleanup after a rejected attempt; preserve the original import failure.
        }
    }
}
