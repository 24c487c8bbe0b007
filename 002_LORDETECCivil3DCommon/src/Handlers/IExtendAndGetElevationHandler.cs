/*
 * Extension step with a settable average limit and a 2D mode flag.
 */
namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IExtendAndGetElevationHandler : IExtensionHandler
    {
        double ExtensionAverageLimit { get; set; }
        bool Is2D { get; set; }
    }
}
