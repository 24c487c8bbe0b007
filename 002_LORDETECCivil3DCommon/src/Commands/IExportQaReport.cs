using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>Where a reported artifact came from.</summary>
    internal enum QaOrigin
    {
        /// <summary>An artifact this plugin created; matched against the gateway's created-handles.</summary>
        Plugin,

        /// <summary>An unknown artifact found pre-existing in the drawing (sweep hits already credited to the backend side).</summary>
        Backend,
    }

    /// <summary>Which of the 8 checklist artifact types a verified entry belongs to.</summary>
    internal enum QaCheck
    {
        /// <summary>
        /// Order follows the checklist artifact types the report is grouped by.
        /// </summary>
        LotLinePoint,
        BreakPoint,
        Curb,
        Setback,
        Swale,
        Wall,
        LotLabel,
        Drainage,
    }

    /// <summary>Per-part verification outcome.</summary>
    internal enum QaStatus
    {
        /// <summary>
        /// Only Ok counts as a pass; every other value is a distinct defect type.
        /// </summary>
        Ok,
        WrongElevation,
        WrongText,
        Moved,
        Missing,
        NoElevation,

        /// <summary>Break point (limit-of-grade zone feature line) with no matching drawn LIMITOFGRADEPOINT. A distinct checklist error, deliberately NOT folded into <see cref="Missing"/>.</summary>
        NoLimitOfGradePoint,

        /// <summary>The limit-of-grading line the payload names has no point at the drainage point, so its elevation cannot be verified there.</summary>
        Unverifiable,
    }

    public interface IExportQaReportService
    {
        /// <summary>
        /// Only runs when ExportQaReportOptions.Enabled is set.
        /// </summary>
        void WriteReport(ExportQaRequest request);
    }

    /// <summary>Read access to the drawing that reported QA entries are verified against.</summary>
    internal interface IExportQaDrawing
    {
        /// <summary>Live vertices of a feature line by handle. Empty when the entity is no longer a real feature line, so callers fall back to coordinate matching.</summary>
        IReadOnlyList<PlanPoint> FeatureLineVertices(string handle);

        /// <summary>Live vertices of whatever drawing entity carries the named SWALEOPRPOINT / setbackpoint* / CURBLIPOINT feature line. Empty when no entity carries that name.</summary>
        IReadOnlyList<PlanPoint> DrawnVertices(QaCheck check, string? namePrefix = null);

        /// <summary>Lot labels drawn in the live database.</summary>
        IReadOnlyList<QaLabel> LotLabels();

        /// <summary>BRIBERIX_SURFACE elevation at (x,y); null for off-surface points.</summary>
        double? SurfaceElevation(double x, double y);
    }
}
