/*
 * Defines one size ceiling of 20 × 1024³ bytes, which is 20 GiB.
 */
namespace LORDETEC.Civil3D.Common.Configuration
{
    internal static class BugReportUploadLimits
    {
        internal const long MaxAttachmentBytes = 20L * 1024L * 1024L * 1024L;
    }
}
