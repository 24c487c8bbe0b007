/*
 * Feature-line step carrying a settable ComputeElevations flag for its run.
 */
namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IAddPiPointsHandler : IFeatureLineHandler
    {
        bool ComputeElevations { get; set; }
    }
}
