namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// BEFORE capture and AFTER verification must share the same export name and block lots to
    /// compare like with like.
    /// </summary>
    public interface IExportVisualCheckService
    {
        // Captures a BEFORE snapshot of what already exists site-wide (a site
        // with several exports stacks several rectangles of artifacts) for the
        // matching after-export verification.
        void CaptureBeforeExport(string exportName, LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots);

        // Verifies the export left every created and known artifact present and
        // the drawing view framing the export's content footprint; projects the
        // main/boundary surface's linework; logs a "wireframe NONE" warning when
        // the main surface model has no loaded wireframe (Civil3D's #1
        // no-geometry mode) which is plainly visible in the screenshot.
        //
        // expectMainSurface: pass false for the project's deferred
        // mode=boundary-surface step, which intentionally leaves the main
        // TIN's triangles in the AeccInTinWire2015 transient overlay instead
        // of promoting them to a permanent child entity - so the absence of a
        // wireframe child there is the feature working as designed, not a
        // stale render. Every other entry point (the primary, labels,
        // contouring, template.dwg runs) builds a real wireframe child and
        // must keep the default true.
        void VerifyAfterExport(
            string exportName,
            LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots,
            CadEntityHandle mainSurfaceId,
            bool expectMainSurface);
    }
}
