/*
 * Defines a fixed set of task names, each a single static instance wrapping the string used as a
 * message's task value. The constructor is private, so only the instances declared here can exist
 * and they can be compared by reference. ToString returns the name, so an instance can stand
 * wherever the string is expected.
 */
using System;

namespace Core
{
    public sealed class WebSocketTask
    {
        private WebSocketTask(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// ExportToCadStarted, ExportToCadSucceeded, ExportToCadFailed, ExportToCadCancelled,
        /// ExportToCadRestoring and GraphComputed carry the exact strings for which SendProgress
        /// records delivery diagnostics.
        /// </summary>
        public static readonly WebSocketTask Progress = new WebSocketTask("Progress");
        public static readonly WebSocketTask Linework2DStarted = new WebSocketTask("Linework2DStarted");
        public static readonly WebSocketTask Linework3DStarted = new WebSocketTask("Linework3DStarted");
        public static readonly WebSocketTask Linework2DCompleted = new WebSocketTask("Linework2DCompleted");
        public static readonly WebSocketTask Linework3DCompleted = new WebSocketTask("Linework3DCompleted");
        public static readonly WebSocketTask ExportToCadStarted = new WebSocketTask("ExportToCadStarted");
        public static readonly WebSocketTask ExportToCadTrace = new WebSocketTask("ExportToCadTrace");
        public static readonly WebSocketTask ExportToCadComplete = new WebSocketTask("ExportToCadComplete");
        public static readonly WebSocketTask ExportToCadSucceeded = new WebSocketTask("ExportToCadSucceeded");
        public static readonly WebSocketTask ExportToCadFailed = new WebSocketTask("ExportToCadFailed");
        public static readonly WebSocketTask ExportToCadCancelled = new WebSocketTask("ExportToCadCancelled");
        public static readonly WebSocketTask ExportToCadRestoring = new WebSocketTask("ExportToCadRestoring");
        public static readonly WebSocketTask ActivatePaletteTab = new WebSocketTask("ActivatePaletteTab");
        public static readonly WebSocketTask ActivateDocument = new WebSocketTask("ActivateDocument");
        /// <summary>
        /// The field name differs from its value: OpenDocName carries "DocumentName".
        /// </summary>
        public static readonly WebSocketTask OpenDocName = new WebSocketTask("DocumentName");
        public static readonly WebSocketTask CancelProcess = new WebSocketTask("CancelProcess");
        public static readonly WebSocketTask GraphComputed = new WebSocketTask("GraphComputed");
    }
}
