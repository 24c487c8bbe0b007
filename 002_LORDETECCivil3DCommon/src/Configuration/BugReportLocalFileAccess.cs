/*
 * Reads attachment files only by id, through an id-to-path map fixed at construction, so callers
 * never pass a file path. Size queries and base64 slice reads both go through
 * ResolveAttachmentPath, which throws UnauthorizedAccessException for a blank id, an unknown id, a
 * blank mapped path or a file that no longer exists. IsAllowedAttachmentId gives the same check as
 * a bool. Each slice is capped at MaxSliceBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LORDETEC.Civil3D.Common.Configuration
{
    /// <summary>
    /// Reads only LordetecBugReport-issued local attachment ids for the DesktopHost receive loop.
    /// Paths are never accepted from DesktopHost or browser commands.
    /// </summary>
    internal sealed class BugReportLocalFileAccess
    {
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes is the largest length one slice read accepts.
        /// </summary>
        internal const int MaxSliceBytes = 8 * 1024 * 1024;

        private readonly IReadOnlyDictionary<string, string> _attachmentPaths;

        internal BugReportLocalFileAccess(IReadOnlyDictionary<string, string> attachmentPaths)
        {
            _attachmentPaths = attachmentPaths ?? throw new ArgumentNullException(nameof(attachmentPaths));
        }

        internal long GetFileSizeBytes(string attachmentId)
        {
            var path = ResolveAttachmentPath(attachmentId);
            return new FileInfo(path).Length;
        }

        internal bool IsAllowedAttachmentId(string attachmentId)
        {
            return !string.IsNullOrWhiteSpace(attachmentId)
                && _attachmentPaths.ContainsKey(attachmentId)
                && File.Exists(_attachmentPaths[attachmentId]);
        }

        /// <summary>
        /// Returns base64 of up to length bytes starting at offset, and a shorter slice near the
        /// end of the file. For example, a 10-byte file read at offset 8 with length 4 reads 2
        /// bytes and encodes only those. An offset equal to the file length throws
        /// EndOfStreamException.
        /// </summary>
        internal string ReadBase64Slice(string attachmentId, long offset, int length)
        {
            if (length <= 0 || length > MaxSliceBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            var path = ResolveAttachmentPath(attachmentId);
            var buffer = new byte[length];
            // FileShare.ReadWrite lets the slice be read while another process still has the file
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (offset < 0 || offset > stream.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(offset));
                }

                stream.Seek(offset, SeekOrigin.Begin);
                var remainingBytes = stream.Length - offset;
                if (remainingBytes <= 0)
                {
                    throw new EndOfStreamException("Bug report file slice offset is at end of file.");
                }

                var requestedBytes = (int)Math.Min(length, remainingBytes);
                var totalRead = 0;
                // Stream.Read may return fewer bytes than asked, so the loop repeats until
                // requestedBytes arrive; a zero read means the file ended early, for example
                // because it shrank.
                while (totalRead < requestedBytes)
                {
                    var read = stream.Read(buffer, totalRead, requestedBytes - totalRead);
                    if (read <= 0)
                    {
                        throw new IOException("Incomplete bug report file slice read.");
                    }

                    totalRead += read;
                }

                // A full-length read encodes the buffer as is; otherwise only the filled prefix is
                // copied, so no trailing zero bytes reach the base64 text.
                if (totalRead == length)
                {
                    return Convert.ToBase64String(buffer);
                }

                var shortened = new byte[totalRead];
                Array.Copy(buffer, shortened, totalRead);
                return Convert.ToBase64String(shortened);
            }
        }

        private string ResolveAttachmentPath(string attachmentId)
        {
            string path;
            if (string.IsNullOrWhiteSpace(attachmentId)
                || !_attachmentPaths.TryGetValue(attachmentId, out path)
                || string.IsNullOrWhiteSpace(path)
                || !File.Exists(path))
            {
                throw new UnauthorizedAccessException("The bug report attachment id is not allowed.");
            }

            return path;
        }
    }
}
