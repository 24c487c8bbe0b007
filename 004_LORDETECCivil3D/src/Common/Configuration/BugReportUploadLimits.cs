/*
 * Caps bug-report attachment size at 20 GiB (21,474,836,480 bytes); the long literals keep the
 * multiplication from overflowing int.
 */
namespace LORDETEC.Civil3D.Common.Configuration;

internal static class BugReportUploadLimits
{
    internal const long MaxAttachmentBytes = 20L * 1024L * 1024L * 1024L;

}
