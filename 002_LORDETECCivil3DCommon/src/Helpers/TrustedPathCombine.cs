using System;
using System.IO;

namespace LORDETEC.Civil3D.Common.Helpers;

/// <summary>
/// Combines paths for trusted roots (e.g. Known Folders): rejects attempts to replace the root with a
/// rooted path segment, so relative joins cannot jump to another location on disk.
/// </summary>
internal static class TrustedPathCombine
{
    /// <summary>
    /// Combines <paramref name="root"/> with each <paramref name="segments"/> entry. Returns <c>null</c> if
    /// <paramref name="root"/> is empty or if any segment is rooted under <see cref="Path.IsPathRooted(string?)"/>.
    /// Leading directory separators on a segment are ignored before rooting is evaluated.
    /// </summary>
    internal static string? CombineSegments(string root, params string[] segments)
    {
        // A null or empty root yields null rather than a relative path, so callers never get a
        // result detached from a trusted root.
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        var current = root;
        foreach (var segment in segments)
        {
            if (string.IsNullOrEmpty(segment))
            {
                continue;
            }

            // Stripping leading separators first means "\sub" joins as "sub" under the root, while
            // "C:\x" or "\\server\share" still count as rooted and are rejected.
            var relative = segment.TrimStart(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            if (Path.IsPathRooted(relative))
            {
                return null;
            }

            // codeql[cs/path-injection]: relative is trimmed and rejected if rooted.
            current = Path.Combine(current, relative);
        }

        // With no segments, or only empty ones, the root comes back unchanged.
        return current;
    }
}
