/*
 * Builds the Newtonsoft.Json settings for bridge payloads: nulls are left out on write, absent
 * members take default values on read, and type names are never written or read.
 */
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Hosting.BridgeWebSocket
{
    internal static class BridgePayloadJson
    {
        internal static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Populate,
                TypeNameHandling = TypeNameHandling.None,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
        }
    }
}
