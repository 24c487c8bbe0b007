using System.Collections.Generic;
using Core;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Sends the outcome of a boundary-layer pick or dropdown check to the web page over the
    /// progress server, with the wizard row and name indices the page waits on.
    /// </summary>
    public static class PropertyLineValidationMessenger
    {
        public const string TaskName = "PropertyLineValidation";

        public static void BroadcastResult(string layerName, string layerType, PropertyLineLayerValidationResult result, int? layerIndex, int? nameIndex)
        {
            var data = Payload(layerType, layerIndex, nameIndex);
            data["status"] = result == null ? "error" : result.IsValid ? (result.IsWarningOnly ? "warning" : "valid") : "invalid";
            data["layerName"] = layerName;
            data["result"] = result;
            WebSocketServerManager.Server?.SendProgress(TaskName, 100, data);
        }

        public static void BroadcastPickCancelled(string layerType, int? layerIndex, int? nameIndex)
        {
            var data = Payload(layerType, layerIndex, nameIndex);
            data["status"] = "cancelled";
            WebSocketServerManager.Server?.SendProgress(TaskName, 100, data);
        }

        private static Dictionary<string, object> Payload(string layerType, int? layerIndex, int? nameIndex)
        {
            return new Dictionary<string, object>
            {
                ["layerType"] = layerType,
                ["layerIndex"] = layerIndex,
                ["nameIndex"] = nameIndex
            };
        }
    }
}
