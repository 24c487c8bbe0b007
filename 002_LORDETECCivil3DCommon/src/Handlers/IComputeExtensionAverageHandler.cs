/*
 * Extension step that reads ExtensionAverageLimit and takes a settable threshold weight.
 */
namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IComputeExtensionAverageHandler : IExtensionHandler
    {
        double ExtensionAverageLimit { get; }
        double ExtensionThresholdWeight { get; set; }
    }
}
