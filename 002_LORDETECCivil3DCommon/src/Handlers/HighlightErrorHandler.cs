/*
 * Routes error-marking work to one handler per process type and presents their progress as a
 * single long-running object. The constructor builds every handler from the same editor, managers
 * and geometry list. Both overlap process types get separate OverlapErrorHandler instances, and
 * the remove handler gets this class's error label list. Handle chooses the process type, after
 * which DoWork, Execute and CanRun all act on the matching handler. Progress events from handlers
 * are re-raised with this object as sender, so a listener only needs to subscribe here.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class HighlightErrorHandler : IHandleHighlightError, ILongProcessingObject
    {
        private readonly Editor _editor;
        private readonly LayerManager _layerManager;
        private readonly LabelManager _labelManager;
        private readonly List<GeometryWrapperBase> _geometryBase;
        private readonly bool _displayFlags;
        /// <summary>
        /// The list starts empty and is handed only to the remove handler, which receives it in
        /// place of the geometry list.
        /// </summary>
        private readonly List<ObjectId> _errorLabels;
        private ProcessType _processType;
        /// <summary>
        /// This is set when any listener cancels. Nothing shown in this class reads it to stop a
        /// handler.
        /// </summary>
        private bool _cancel;

        private readonly Dictionary<ProcessType, IErrorHandler> _errorHandlers;

        public List<GeometryWrapperBase> GeometryBase 
        { 
            get => _geometryBase; 
            // The setter discards its value, so the list given to the constructor stays the one
            // that every handler shares.
            set { }
        }

        public HighlightErrorHandler(Editor editor, 
                                   LayerManager layerManager,
                                   LabelManager labelManager,
                                   List<GeometryWrapperBase> geometryBase, 
                                   bool displayFlags)
        {
            _editor = editor;
            _layerManager = layerManager;
            _labelManager = labelManager;
            _geometryBase = geometryBase;
            _displayFlags = displayFlags;
            _errorLabels = new List<ObjectId>();

            // Initialize error handlers
            _errorHandlers = new Dictionary<ProcessType, IErrorHandler>
            {
                { ProcessType.FeatureLines, new FeatureLineErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Site, new SiteErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Elevations, new ElevationErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Extensions, new ExtensionErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Splits, new SplitErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Nodes, new NodeErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Overlaps, new OverlapErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.RightOfWaysOverlaps, new OverlapErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.AddAttributes, new AttributeErrorHandler(editor, layerManager, labelManager, geometryBase, displayFlags) },
                { ProcessType.Remove, new RemoveErrorHandler(editor, layerManager, labelManager, _errorLabels) }
            };

            // Subscribe to events from all handlers
            foreach (var handler in _errorHandlers.Values)
            {
                // Only handlers that report progress are wired up. Their started, progressed and
                // ended events all pass through to this object's events.
                if (handler is ILongProcessingObject progressHandler)
                {
                    progressHandler.ProcessingStarted += OnHandlerProcessingStarted;
                    progressHandler.ProcessingProgressed += OnHandlerProcessingProgressed;
                    progressHandler.ProcessingEnded += OnHandlerProcessingEnded;
                }
            }
        }

        public event LongProcessStarted? ProcessingStarted;
        public event LongProcessingProgressed? ProcessingProgressed;
        public event EventHandler? ProcessingEnded;
        public event EventHandler? CloseProgressUIRequested;

        public void DoWork()
        {
            // If no handler is registered for the selected type, nothing runs and nothing is
            // logged, unlike in Execute.
            if (_errorHandlers.TryGetValue(_processType, out var handler))
            {
                if (handler is ILongProcessingObject progressHandler)
                {
                    // The meter receives the handler and is started and then disposed within this
                    // block.
                    using (var meter = new ProcessingProgressMeter(progressHandler))
                    {
                        meter.Start();
                    }
                }
                else
                {
                    handler.Execute();
                }
            }
        }

        public void Execute()
        {
            if (_errorHandlers.TryGetValue(_processType, out var handler))
            {
                // This calls the handler directly, without a progress meter. Events from
                // progress-capable handlers are still forwarded through the constructor's
                // subscriptions.
                handler.Execute();
            }
            else
            {
                GradingFeatureLinesLogger.Debug($"[ERROR] No handler found for process type: {_processType}\n");
            }
        }

        public bool CanRun()
        {
            // This returns false when the selected type has no handler, without asking any
            // handler.
            return _errorHandlers.TryGetValue(_processType, out var handler) && handler.CanRun();
        }

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        /// <summary>
        /// Cancel set by a listener here is recorded only on the dispatcher. Each handler reads its own
        /// _cancel, which this method does not set; handler progress is forwarded with its own args.
        /// </summary>
        public void OnProcessingProgressed(string progressDescription)
        {
            var args = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, args);
            if (args.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        public void Handle(ProcessType processType)
        {
            // This only stores the type, so it must be called before DoWork, Execute or CanRun.
            // Until then they use the enum's default value.
            _processType = processType;
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        private void OnHandlerProcessingStarted(object? sender, LongProcessStartedEventArgs e)
        {
            OnProcessingStarted(e.Description, e.LoopCount, e.CanStop);
        }

        private void OnHandlerProcessingProgressed(object? sender, LongProcessingProgressEventArgs e)
        {
            // The handler's own args object is forwarded, so a Cancel set by a listener lands on
            // the instance the handler created.
            ProcessingProgressed?.Invoke(this, e);
            if (e.Cancel)
            {
                _cancel = true;
            }
        }

        private void OnHandlerProcessingEnded(object? sender, EventArgs e)
        {
            OnProcessingEnded();
        }

        public void AddFeatureLineLabelsAction()
        {
            // This always targets the feature line handler whatever type was selected, and runs it
            // without a progress meter.
            if (_errorHandlers.TryGetValue(ProcessType.FeatureLines, out var handler))
            {
                handler.Execute();
            }
        }

        public static void HandleException(Exception ex, Editor editor, EdgeWrapperBase lotLine)
        {
            FeatureLineErrorHandler.HandleException(ex, editor, lotLine);
        }
    }
}
