/*
 * COM-visible wrapper that hands a fixed JSON string to WebView2 page script through GetPayload; a
 * null payload becomes an empty string.
 */
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.Services
{
    [ComVisible(true)]
    public sealed class PreFileCheckGraphHost
    {
        private readonly string _payloadJson;

        public PreFileCheckGraphHost(string payloadJson)
        {
            _payloadJson = payloadJson ?? string.Empty;
        }

        public string GetPayload()
        {
            return _payloadJson;
        }
    }
}
