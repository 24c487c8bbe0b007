using System.Collections.Generic;
using Core;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Sends the outcome of a boundary layer check, or a cancelled pick, to the wizard page over
    /// the progress socket, with the row (layer index) and name slot (name index) it belongs to.
    /// Without a running socket server nothing is sent.
    /// </summary>
    public static class PropertyLineValidationMessenger
    {
        public const string ValidationTaskName = "PropertyLineLayerValidation";
        public const string PickTaskName = "ProjectLayersUpdate";

        public static void BroadcastResult(string layerName, string layerType, PropertyLineLayerValidationResult result, int? layerIndex, int? nameIndex)
        {
            if (WebSocketServerManager.Server is null) return;
            WebSocketServerManager.Server.SendProgress(ValidationTaskName, 100, new Dictionary<string, object>
            {
                ["status"] = result == null ? "unavailable" : result.IsValid ? "valid" : result.IsWarningOnly ? "warning" : "invalid",
                ["LayerName"] = layerName,
                ["LayerType"] = layerType,
                ["LayerIndex"] = layerIndex,
                ["NameIndex"] = nameIndex,
                ["IsValid"] = result?.IsValid ?? false,
                ["IsWarningOnly"] = result?.IsWarningOnly ?? false,
                ["FailureCode"] = result?.FailureCode,
                ["Message"] = result?.Message,
                ["Result"] = result
            });
        }

        public static void BroadcastPickCancelled(string layerType, int? layerIndex, int? nameIndex)
        {
            if (WebSocketServerManager.Server is null) return;
            WebSocketServerManager.Server.SendProgress(PickTaskName, 100, new Dictionary<string, object>
            {
                ["Command"] = GetSelectedLayerCommand.Parameter,
                ["status"] = "cancelled",
                ["LayerType"] = layerType,
                ["LayerIndex"] = layerIndex,
                ["NameIndex"] = nameIndex
            });
        }
    }
}
