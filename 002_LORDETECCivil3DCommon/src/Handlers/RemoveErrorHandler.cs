/*
 * Erases a list of error-label objects inside one transaction, reporting progress through events
 * and stopping when a listener asks to cancel. DoWork hands this object to a
 * ProcessingProgressMeter and starts it. Execute runs the removal directly: it checks CanRun,
 * raises the start event, resets the label manager's labels, then opens and erases each id in
 * turn. Failures on single labels are counted and logged without stopping the loop. A Debug
 * summary closes a completed pass, and ProcessingEnded is raised in the finally block on every
 * path.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class RemoveErrorHandler : IErrorHandler, ILongProcessingObject
    {
        #region Members

        private string _removingMessage = "Removing error labels";
        /// <summary>
        /// Progress is reported at index 0, every 15th index after it, and the last index.
        /// </summary>
        private const int PROGRESS_UPDATE_FREQUENCY = 15;
        /// <summary>
        /// A success line is logged only for indexes 0, 100, 200 and so on.
        /// </summary>
        private const int LOG_FREQUENCY = 100;

        public LayerManager _layerManager;
        public LabelManager _labelManager;
        public Editor _editor;

        private List<ObjectId> _errorLabels;
        /// <summary>
        /// Set only by OnProcessingProgressed, when a listener marks the progress args as
        /// cancelled.
        /// </summary>
        private bool _cancel = false;

        #endregion

        #region Public Properties

        public ProcessType ProcessType => ProcessType.Remove;
        #endregion

        #region Events

        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        #endregion

        #region Constructor

        public RemoveErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<ObjectId> errorLabels)
        {
            _layerManager = layerManager;
            _labelManager = labelManager;
            _errorLabels = errorLabels;
            _editor = editor;
        }

        #endregion

        #region Execute

        public void Execute()
        {
            RemoveErrorLabelsAction();
        }

        /// <summary>
        /// True when there are ids to erase or when LabelManager reports any labels.
        /// </summary>
        public bool CanRun()
        {
            return _errorLabels.Any() || LabelManager.GetLabels().Any();
        }

        #endregion

        #region Public Methods

        public void DoWork()
        {
            using (var progressMeter = new ProcessingProgressMeter(this))
            {
                progressMeter.Start();
            }
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        #endregion

        #region Private Methods

        private void RemoveErrorLabelsAction()
        {
            if (!CanRun() || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            // labelsRemoved counts only successful erases, and removeErrors counts ids that threw;
            // both appear in the final summary.
            var removed = 0;
            var labelsRemoved = 0;
            var removeErrors = 0;
            var logBuffer = new StringBuilder();
            OnProcessingStarted(_removingMessage, _errorLabels.Count, true);

            try
            {
                using (var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(RemoveErrorLabelsAction)))
                {
                    LabelManager.ResetLabels();
                    logBuffer.AppendLine($"\nStarting removal of {_errorLabels.Count} error labels");
                    GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                    logBuffer.Clear();

                    for (var i = 0; i < _errorLabels.Count; i++)
                    {
                        removed++;
                        try
                        {
                            // Opened for write through the document's top transaction, because
                            // Erase requires write access.
                            var entity = _editor.Document.TransactionManager.TopTransaction.GetObject(_errorLabels[i], OpenMode.ForWrite);

                            if (i % PROGRESS_UPDATE_FREQUENCY == 0 || i == _errorLabels.Count - 1)
                            {
                                // Example with 30 labels: reports appear at i = 0, 15 and 29,
                                // reading 1 of 30 (3%), 16 of 30 (53%) and 30 of 30 (100%).
                                var removeProgress = $"Removing error labels: {i + 1} of {_errorLabels.Count} complete ({Math.Round(((i + 1) / (double)_errorLabels.Count) * 100)}%)";
                                OnProcessingProgressed(removeProgress);
                            }

                            // The cancel check follows the progress event, which may set it, and
                            // precedes Erase, so the current label is left in place. Labels erased
                            // earlier are kept by completing the transaction.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                transactionContext.Complete();
                                return;
                            }

                            entity.Erase();
                            labelsRemoved++;

                            if (i % LOG_FREQUENCY == 0)
                            {
                                logBuffer.AppendLine($"Removed label: {entity.GetType().Name} - {_errorLabels[i].Handle.Value}");

                                if (logBuffer.Length > 0)
                                {
                                    GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                    logBuffer.Clear();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            removeErrors++;
                            logBuffer.AppendLine($"Error removing label {_errorLabels[i].Handle.Value}: {ex.Message}");

                            // Error lines are flushed in batches of 50. Any remainder stays in the
                            // buffer and is written along with the final summary.
                            if (removeErrors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                                logBuffer.Clear();
                            }
                        }
                    }

                    logBuffer.AppendLine($"\nLabel removal complete: {labelsRemoved} removed, {removeErrors} errors\n");
                    GradingFeatureLinesLogger.Debug(logBuffer.ToString());

                    transactionContext.Complete();
                }
            }
            catch (Exception ex)
            {
                // A failure here skips the summary and the final Complete; only the error message
                // is logged.
                logBuffer.AppendLine($"Failed to remove label errors: {ex.Message}");
                GradingFeatureLinesLogger.Debug(logBuffer.ToString());
                OnProcessingEnded();
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        #endregion

        #region Event Methods

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        /// <summary>
        /// Listeners cancel by setting Cancel on the args. The flag is read back after the event
        /// returns and is checked on the next loop pass.
        /// </summary>
        public void OnProcessingProgressed(string progressDescription)
        {
            var eventArgs = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, eventArgs);

            if (eventArgs.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
