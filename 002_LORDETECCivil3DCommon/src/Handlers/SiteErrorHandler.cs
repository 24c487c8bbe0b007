/*
 * Flags edges whose site validation result is Invalid by drawing a curve label on the invalid-site
 * layer, all within one transaction on the active document. Geometries that are not edge wrappers
 * are counted but not labelled. Per-item failures are collected and written to the debug log in
 * one block after the loop, and the finally block ends the progress meter once the transaction has
 * opened.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers;

public class SiteErrorHandler : BaseErrorHandler
{
    public override ProcessType ProcessType => ProcessType.Site;

    public SiteErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
        : base(editor, layerManager, labelManager, geometryBase, displayFlags)
    {
    }

    public override void Execute()
    {
        AddSiteLabelsAction();
    }

    public override bool CanRun()
    {
        return _geometryBase.Any();
    }

    private void AddSiteLabelsAction()
    {
        string message = string.Format(_addingMessage, ProcessType.Site.ToString());

        // With nothing to do or a cancel already requested, this closes the progress UI without
        // opening a transaction.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        OnProcessingStarted(message, _geometryBase.Count, true);

        int checkCount = 0;
        int errorCount = 0;
        StringBuilder errorLog = new();

        var doc = DocumentManager.ActiveDocument;
        using (var transaction = TransactionContext.StartTransaction(doc, nameof(AddSiteLabelsAction)))
        {
            try
            {
                foreach (var geometry in _geometryBase)
                {
                    // Cancelling completes the transaction, so labels already drawn are kept.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transaction.Complete();
                        return;
                    }

                    try
                    {
                        if (geometry is EdgeWrapperBase edgeWrapper)
                        {
                            AddSiteErrorLabel(edgeWrapper, doc);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        errorCount++;
                        errorLog.AppendLine($"Error processing site for {geometry?.GetType().Name}: {ex.Message}");
                    }

                    checkCount++;
                    // Reports on every 15th item and on the last one, so for 40 geometries it
                    // reports at 15, 30 and 40.
                    if (checkCount % 15 == 0 || checkCount == _geometryBase.Count)
                    {
                        OnProcessingProgressed($"Processing site errors: {checkCount} of {_geometryBase.Count}");
                    }
                }

                if (errorLog.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(errorLog.ToString());
                }

                GradingFeatureLinesLogger.Debug($"\nSite error processing complete: {checkCount} processed, {errorCount} errors\n");
            }
            catch (System.Exception criticalEx)
            {
                GradingFeatureLinesLogger.Debug($"\nCritical error in site error processing: {criticalEx.Message}\n");
                // Rethrows after logging, so the Complete call below is skipped for this
                // transaction.
                throw;
            }
            finally
            {
                OnProcessingEnded();
            }

            transaction.Complete();
        }
    }

    /// <summary>
    /// Does nothing unless the edge's SiteResult is Invalid. A null Attributes also returns early,
    /// because the null-conditional result is null, not Invalid.
    /// </summary>
    private void AddSiteErrorLabel(EdgeWrapperBase edgeWrapper, Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        try
        {
            if (edgeWrapper.Attributes?.SiteResult.ActionResultType != ActionResultType.Invalid)
                return;

            string message = edgeWrapper.Attributes.SiteResult.Error ?? "Site validation failed";
            string layerName = LayerManager.InvalidSiteLayerName;
            var color = LayerManager.InvalidSiteLineLayerColor;

            // Reads through the top transaction, which is the one opened by AddSiteLabelsAction,
            // so this must be called inside it. The curve is opened for write so the label can be
            // added.
            var curve = doc.Database.TransactionManager.TopTransaction.GetObject(edgeWrapper.ObjectId, OpenMode.ForWrite) as Curve;

            _labelManager.DrawCurveLabelWithLayer(curve, layerName, color, out var objectId, out var flag,
                                                 edgeWrapper.ObjectId, ProcessType.Site);

            // The error text only goes to the log; the label is drawn from the curve alone.
            GradingFeatureLinesLogger.Debug($"Added site error label for {edgeWrapper.ObjectId.Handle.Value}: {message}\n");
        }
        catch (System.Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"Error adding site error label: {ex.Message}\n");
        }
    }
}
