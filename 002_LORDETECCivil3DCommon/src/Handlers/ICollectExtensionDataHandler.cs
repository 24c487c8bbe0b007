/*
 * Extension step exposing a GlobalExtensions list and a settable ExtensionAverageLimit value.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface ICollectExtensionDataHandler : IExtensionHandler
    {
        List<ExtensionInfo> GlobalExtensions { get; }
        double ExtensionAverageLimit { get; set; }
    }
}
