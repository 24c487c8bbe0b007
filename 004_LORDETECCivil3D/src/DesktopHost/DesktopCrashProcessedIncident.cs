using System;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal sealed partial class DesktopCrashProcessedIncident
    {
        /// <summary>
        /// The record is this incident when it names the same dump with no known size or write
        /// time that differs (a differing one means a new crash overwrote the file), or, when
        /// either side has no dump, the same error-reporting session.
        /// </summary>
        internal bool Matches(DesktopCrashRecord record)
        {
            if (record == null)
                return false;

            if (!string.IsNullOrWhiteSpace(DumpPath) && !string.IsNullOrWhiteSpace(record.DumpPath))
            {
                return string.Equals(DumpPath, record.DumpPath, StringComparison.OrdinalIgnoreCase)
                    && (DumpSizeBytes <= 0 || record.DumpSizeBytes <= 0 || DumpSizeBytes == record.DumpSizeBytes)
                    && (DumpLastWriteUtc == DateTime.MinValue || record.DumpLastWriteUtc == DateTime.MinValue
                        || DumpLastWriteUtc == record.DumpLastWriteUtc);
            }

            return !string.IsNullOrWhiteSpace(CerSessionPath)
                && string.Equals(CerSessionPath, record.CerSessionPath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
