/*
 * Converts a JSON token to a reference type with the given serializer and reports success instead
 * of throwing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Helpers;

namespace LORDETEC.Civil3D.Common.Hosting.BridgeWebSocket
{
    internal static class JsonTokenConverter
    {
        internal static bool TryConvert<T>(JToken token, JsonSerializer serializer, out T value) where T : class
        {
            try
            {
                value = token?.ToObject<T>(serializer);
                // A null token and a token that deserializes to null both give false.
                return value != null;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                value = null;
                return false;
            }
        }
    }
}
