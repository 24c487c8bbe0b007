/*
 * Draws site-validation error labels for edges whose site check came back invalid, reporting
 * progress through the long-processing events of the base handler. Execute runs the whole pass
 * inside one document transaction: each geometry item is visited, and only edge wrappers marked
 * Invalid get a highlighted curve label on the invalid-site layer. Failures on one item are
 * counted and logged without stopping the loop, while a failure outside the per-item work is
 * logged and rethrown. The labelling helper reads the curve from the transaction the loop opened,
 * so it must run inside that pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Error handler for site validation errors
    /// </summary>
    public class SiteErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Site;

        public SiteErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> geometryBase,
            bool displayFlags) : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddSiteLabelsAction();
        }

        public override bool CanRun()
        {
            // An empty geometry list makes the action end at once without opening a transaction.
            return _geometryBase.Any();
        }

        private void AddSiteLabelsAction()
        {
            var addingMessage = string.Format(_addingMessage, ProcessType.Site.ToString());

            // The end event is still raised here, so a progress UI that listens for it closes even
            // when nothing runs.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // The loop count is the full geometry count, including items that are not edges and
            // will only be counted.
            OnProcessingStarted(addingMessage, _geometryBase.Count, true);

            int processed = 0;
            int errorsEncountered = 0;
            StringBuilder log = new StringBuilder();

            // Get the active document for transaction management
            var doc = DocumentManager.ActiveDocument;

            using (var tr = TransactionContext.StartTransaction(doc, "AddSiteLabelsAction"))
            {
                try
                {
                    // Process each geometry object
                    foreach (var geomBase in _geometryBase)
                    {
                        // Cancel is set when a progress listener sets Cancel on the event args;
                        // the transaction is completed so labels already drawn are kept.
                        if (_cancel)
                        {
                            OnProcessingEnded();
                            tr.Complete();
                            return;
                        }

                        try
                        {
                            // Items that are not edge wrappers fall through and are still counted
                            // toward progress.
                            if (geomBase is EdgeWrapperBase edgeWrapper)
                            {
                                AddSiteErrorLabel(edgeWrapper, doc);
                            }
                        }
                        catch (Exception ex)
                        {
                            errorsEncountered++;
                            log.AppendLine($"Error processing site for {geomBase?.GetType().Name}: {ex.Message}");
                        }

                        processed++;

                        // Progress is raised every 15th item and on the last one, e.g. with 40
                        // items at 15, 30 and 40.
                        if (processed % 15 == 0 || processed == _geometryBase.Count)
                        {
                            OnProcessingProgressed($"Processing site errors: {processed} of {_geometryBase.Count}");
                        }
                    }

                    // Log any errors that occurred
                    if (log.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(log.ToString());
                    }

                    GradingFeatureLinesLogger.Debug($"\nSite error processing complete: {processed} processed, {errorsEncountered} errors\n");
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nCritical error in site error processing: {ex.Message}\n");
                    // Rethrowing skips the Complete call below, so the transaction is not
                    // completed on a critical failure.
                    throw;
                }
                finally
                {
                    OnProcessingEnded();
                }

                tr.Complete();
            }
        }

        private void AddSiteErrorLabel(EdgeWrapperBase edgeWrapper, Document doc)
        {
            try
            {
                // A null Attributes makes the whole expression null, which is not Invalid, so such
                // edges are skipped too.
                if (edgeWrapper.Attributes?.SiteResult.ActionResultType != ActionResultType.Invalid)
                    return;

                // The fallback text is only used in the debug log line below.
                var htmlErrors = edgeWrapper.Attributes.SiteResult.Error ?? "Site validation failed";

                // IMPORTANT: Use the same layer name and color LayerManager uses
                string layerName = LayerManager.InvalidSiteLayerName;
                var layerColor = LayerManager.InvalidSiteLineLayerColor;

                // Get the curve from the database
                var curve = doc.Database.TransactionManager.TopTransaction.GetObject(
                    edgeWrapper.ObjectId, OpenMode.ForWrite) as Curve;

                // Highlight the curve
                _labelManager.DrawCurveLabelWithLayer(
                    curve,
                    layerName,
                    layerColor,
                    out ObjectId textId,
                    out _,
                    linkedHandle: edgeWrapper.ObjectId,
                    processType: ProcessType.Site);

                GradingFeatureLinesLogger.Debug($"Added site error label for {edgeWrapper.ObjectId.Handle.Value}: {htmlErrors}\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"Error adding site error label: {ex.Message}\n");
            }
        }
    }
}
