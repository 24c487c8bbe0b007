using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Helpers;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Layer isolation commands that run in the document context, started through the command gate.
    /// </summary>
    public class LayerIsolationCommands
    {
        public const string IsolateCommandName   = "LORDETEC_ISOLATE_LAYERS";
        /// <summary>
        /// The trailing space ends the command when it is sent to the command line.
        /// </summary>
        public const string IsolateParameter     = IsolateCommandName   + " ";

        public const string UnisolateCommandName = "LORDETEC_UNISOLATE_LAYERS";
        public const string UnisolateParameter   = UnisolateCommandName + " ";

        // Layer lists cannot travel as command-line arguments (they contain '|' which the
        // command-line parser treats as a pipe), so they are queued and FIFO-dequeued by
        // the native command instead.
        private static readonly ConcurrentQueue<IReadOnlyList<string>> _pendingIsolations =
            new ConcurrentQueue<IReadOnlyList<string>>();

        /// <summary>
        /// Queues an additive isolation and dispatches the native command through the
        /// CommandGate so it runs in the document context.
        /// </summary>
        public static void RequestIsolate(Document doc, IReadOnlyList<string> layerNames)
        {
            // The queueing action is passed to the gate together with the dispatch.
            CadCommandGate.Dispatch(doc, IsolateParameter, "IsolateLayers",
                () => _pendingIsolations.Enqueue(layerNames));
        }

        /// <summary>
        /// Dispatches the native unisolate command only when the drawing is currently
        /// isolated, so plain layer panel clicks stay off the Dispatcher.
        /// </summary>
        public static void RequestUnisolate(Document doc)
        {
            // Returns early when not isolated, so ordinary clicks never queue a command.
            if (!LayerIsolationManager.IsIsolated(doc))
                return;

            CadCommandGate.Dispatch(doc, UnisolateParameter, "UnisolateLayers");
        }

        [CommandMethod(
            IsolateCommandName,
            CommandFlags.Modal |
            CommandFlags.NoHistory |
            CommandFlags.NoUndoMarker)]
        public void Isolate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            // Does nothing when there is no document or no queued request; each run takes exactly
            // one request.
            if (doc == null || !_pendingIsolations.TryDequeue(out var layerNames))
                return;

            // Isolation is additive and builds on any isolation already in place.
            LayerIsolationManager.IsolateLayers(doc, layerNames);
        }

        [CommandMethod(
            UnisolateCommandName,
            CommandFlags.Modal |
            CommandFlags.NoHistory |
            CommandFlags.NoUndoMarker)]
        public void Unisolate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;

            if (doc != null)
                LayerIsolationManager.UnisolateLayer(doc);
        }
    }
}
