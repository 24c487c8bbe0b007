using LORDETEC.Civil3D.Common;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Contracts;

/// <summary>
/// Contract for rendering walls in AutoCAD.
/// Implementations should handle the actual drawing geometry and layer management.
/// </summary>
public interface IAcadWallRenderer
{
    /// <summary>
    /// Begin, each RenderWall call, then Commit or Rollback; the calls form one unit of work.
    /// </summary>
    void Begin(string name);
        
    /// <summary>
    /// Each inner list holds the coordinates of one point; labelTypes defaults to All.
    /// </summary>
    void RenderWall(
        List<List<double>> points,
        string wallType,
        double bow,
        double tow,
        string name,
        WallLabelDomain domain,
        WallLabelTypes labelTypes = WallLabelTypes.All);
        
    /// <summary>
    /// Call Commit or Rollback exactly once after Begin so the drawing is not left in an open
    /// state.
    /// </summary>
    void Commit();

    /// <summary>
    /// Discards the walls rendered since Begin.
    /// </summary>
    void Rollback();
}
