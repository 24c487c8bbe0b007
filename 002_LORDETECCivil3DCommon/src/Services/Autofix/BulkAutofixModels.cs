/*
 * Four kinds of bulk autofix action and four per-item outcomes, each numbered from zero.
 */
namespace LORDETEC.Civil3D.Common.Services.Autofix
{
    public enum BulkAutofixKind
    {
        Dismiss,
        TrimExtend,
        Overlap,
        Skip,
    }

    public enum BulkAutofixItemOutcome
    {
        Resolved,
        Failed,
        Skipped,
        Dismissed,
    }
}
