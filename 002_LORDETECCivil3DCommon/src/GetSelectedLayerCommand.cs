/*
 * Runs an interactive pick in the active drawing, reads the picked entity's layer and sends it to
 * WebSocket clients. A caller first fills the static pending fields; the command copies them once
 * and then clears them, so each pick uses only the context set for it. When validation is enabled
 * and the pending layer type is eligible, PropertyLineLayerValidator checks the picked entity and
 * the result is broadcast with the row and name indices. Cancelled prompts, unreadable layers and
 * exceptions report a cancelled pick instead.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common
{
    public class GetSelectedLayerCommand : BaseCommand
    {
        /// <summary>
        /// Also the command name registered with AutoCAD and the value sent in the layer
        /// broadcast's Command field.
        /// </summary>
        public const string Parameter = "GETSELECTEDLAYER";
        public const string Title = "Get Selected Layer";
        public const string Content = "Select an entity to retrieve its layer and broadcast it.";
        public const string ExpandedContent = "Lets users pick any drawing entity, sends the layer name to connected WebSocket clients.";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandParameter => Parameter;
        public override string CommandLargeIcon => string.Empty;
        public override string CommandSmallIcon => string.Empty;

        /// <summary>
        /// Layer type set before the command is issued. Used to decide whether the picked
        /// entity should be validated.
        /// </summary>
        public static string PendingLayerType { get; set; }

        /// <summary>
        /// Wizard row index, sent back to the UI together with the pick result.
        /// </summary>
        public static int? PendingLayerIndex { get; set; }

        /// <summary>
        /// Name index, sent back to the UI together with <see cref="PendingLayerIndex"/>.
        /// </summary>
        public static int? PendingNameIndex { get; set; }

        /// <summary>
        /// Whether the picked entity is validated when <see cref="PendingLayerType"/> is eligible for boundary validation.
        /// </summary>
        public static bool PendingEnablePropertyLineEntityValidation { get; set; }

        /// <summary>
        /// Site name the picked entity is validated against; <c>null</c> when none was given.
        /// </summary>
        public static string PendingWizardSiteName { get; set; }

        /// <summary>
        /// The command has no settings.
        /// </summary>
        protected override List<SettingModel> InitializeSettings() => new();

        protected override void Run(Document doc) => ExecuteCommand(doc);

        /// <summary>
        /// NoUndoMarker: no undo marker is placed, and the command only reads the drawing.
        /// </summary>
        [CommandMethod(Parameter, CommandFlags.NoUndoMarker)]
        public void ExecuteGetSelectedLayerCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                // Even with no active document the pending context is cleared, so it cannot carry
                // over into a later pick.
                ClearPendingPickContext();
                return;
            }

            Run(doc);
        }

        private void ExecuteCommand(Document doc)
        {
            var editor = doc.Editor;

            GradingFeatureLinesLogger.Debug("\n[Get Selected Layer] Started...");

            try
            {
                // Prompt the user to select an entity
                var entityResult = editor.GetEntity("\nSelect an entity to get its layer:");

                // Any status but OK, such as a cancelled prompt, reports a cancelled pick and
                // stops.
                if (entityResult.Status != PromptStatus.OK)
                {
                    GradingFeatureLinesLogger.Debug("\nCommand canceled by user.");
                    NotifyPickCancelled();
                    return;
                }

                var layerName = GetEntityLayerName(doc, entityResult.ObjectId);

                // Null comes back when the object is not an Entity or reading it failed.
                if (string.IsNullOrEmpty(layerName))
                {
                    GradingFeatureLinesLogger.Debug("\nFailed to retrieve layer name.");
                    NotifyPickCancelled();
                    return;
                }

                var pendingLayerType = PendingLayerType;
                var pendingLayerIndex = PendingLayerIndex;
                var pendingNameIndex = PendingNameIndex;
                var enableValidation = PendingEnablePropertyLineEntityValidation;
                var wizardSiteName = PendingWizardSiteName;
                // The values are copied before clearing, so the validation and broadcasts below
                // still have them while any later pick starts with none.
                ClearPendingPickContext();

                // Validation runs only when the caller enabled it and the layer type passes the
                // eligibility check; otherwise the layer is broadcast with no check.
                if (enableValidation
                    && BoundaryLayer3DProfiles.IsBoundaryValidationEligibleJsonName(pendingLayerType))
                {
                    PropertyLineLayerValidationResult plCheck =
                        PropertyLineLayerValidator.ValidateSelectedEntity(doc, entityResult.ObjectId,
                            pendingLayerType, wizardSiteName);

                    if (!plCheck.IsValid)
                    {
                        GradingFeatureLinesLogger.Debug($"\nProperty line layer validation failed: {plCheck.Message}");
                        // A failed check is still sent to the UI and the layer is still broadcast,
                        // but the success log line below is skipped.
                        PropertyLineValidationMessenger.BroadcastResult(layerName, pendingLayerType, plCheck, pendingLayerIndex, pendingNameIndex);
                        BroadcastLayerInfo(layerName);
                        return;
                    }

                    // A passing result is also broadcast, ahead of the layer info below.
                    PropertyLineValidationMessenger.BroadcastResult(layerName, pendingLayerType, plCheck, pendingLayerIndex, pendingNameIndex);
                }

                GradingFeatureLinesLogger.Debug($"\nLayer '{layerName}' selected successfully.");
                BroadcastLayerInfo(layerName);
            }
            catch (System.Exception ex)
            {
                // If the error came after the copy above, the pending fields are already cleared
                // and the cancel message carries nulls.
                NotifyPickCancelled();
                HandleError(doc, ex);
            }
        }

        /// <summary>
        /// Resets every pending field to its default: null, or false for the validation flag.
        /// </summary>
        public static void ClearPendingPickContext()
        {
            PendingLayerType = null;
            PendingLayerIndex = null;
            PendingNameIndex = null;
            PendingEnablePropertyLineEntityValidation = false;
            PendingWizardSiteName = null;
        }

        /// <summary>
        /// Tells the UI that the pick was cancelled or failed before a layer was broadcast.
        /// </summary>
        private static void NotifyPickCancelled()
        {
            // Copied before clearing so the cancel message can still carry the layer type and
            // indices.
            var pendingLayerType = PendingLayerType;
            var pendingLayerIndex = PendingLayerIndex;
            var pendingNameIndex = PendingNameIndex;
            ClearPendingPickContext();

            PropertyLineValidationMessenger.BroadcastPickCancelled(
                pendingLayerType, pendingLayerIndex, pendingNameIndex);
        }

        private static string GetEntityLayerName(Document doc, ObjectId objectId)
        {
            try
            {
                // Read-only access; the transaction is committed once the layer name has been
                // read.
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                    {
                        return null;
                    }

                    var layerName = entity.Layer;
                    tr.Commit();
                    return layerName;
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError reading entity layer: {ex.Message}");
                return null;
            }
        }

        private void BroadcastLayerInfo(string layerName)
        {
            if (WebSocketServerManager.Server is null) return;

            // Sent as progress 100 with status done; the layers array holds exactly this one name.
            WebSocketServerManager.Server.SendProgress("ProjectLayersUpdate", 100, new Dictionary<string, object>
            {
                ["Command"] = Parameter,
                ["Layers"]  = new[] { layerName },
                ["status"]  = "done"
            });
        }

        private void HandleError(Document doc, System.Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError in Get Selected Layer: {ex.Message}");

            // Without a server the error is only logged.
            if (WebSocketServerManager.Server is null) return;
            // Progress 0 with the class name as the message type, carrying the exception message
            // and stack trace.
            WebSocketServerManager.Server.SendProgress(GetType().Name, 0, new Dictionary<string, object>
            {
                ["status"]     = "Error",
                ["Message"]    = ex.Message,
                ["StackTrace"] = ex.StackTrace
            });
        }
    }
}
