using System;

namespace LORDETEC.Civil3D.Common.Cancellation.Export
{
    using Common = LORDETEC.Civil3D.Common.Cancellation;

    /// <summary>
    /// Thrown at a cancellation checkpoint when the user has asked to cancel an in-flight
    /// CAD export.
    /// </summary>
    public sealed class ExportCancelledException : Exception
    {
        /// <summary>
        /// Initializes a new instance naming the stage that observed the cancellation.
        /// </summary>
        /// <param name="stage">
        /// Where in the export the cancellation was observed. Reported for diagnostics.
        /// </param>
        public ExportCancelledException(string stage)
            : base($"Export cancelled by the user at stage '{stage ?? "unknown"}'.")
        {
            // Null becomes "unknown" so diagnostics always carry a stage.
            Stage = stage ?? "unknown";
        }

        /// <summary>
        /// Gets where in the export the cancellation was observed.
        /// </summary>
        public string Stage { get; }
    }

    internal static class CadExportCancellationExtensions
    {
        /// <summary>
        /// Throws <see cref="ExportCancelledException"/> when a cancel has been requested,
        /// recording the checkpoint first. A no-op when nothing has been requested, so
        /// uncancelled exports pay one read.
        /// </summary>
        internal static void ThrowIfExportCancelled(this CancellationWindow window, string stage)
        {
            // The checkpoint is recorded before throwing so the stage is kept even when the
            // exception is caught without reading Stage.
            if (window.IsCancellationRequested())
            {
                window.RecordCheckpoint(stage);
                throw new ExportCancelledException(stage);
            }
        }

        /// <summary>
        /// Maps outcomes to the wire strings the export path sends back; any unmapped future value
        /// falls back to its enum name.
        /// </summary>
        internal static string ToExportWireValue(this CancelRequestOutcome outcome) => outcome switch
        {
            CancelRequestOutcome.Accepted => "Accepted",
            CancelRequestOutcome.AlreadyRequested => "AlreadyRequested",
            CancelRequestOutcome.NothingInFlight => "NoExportInFlight",
            CancelRequestOutcome.DifferentOperation => "DifferentExport",
            _ => outcome.ToString(),
        };
    }

    /// <summary>
    /// The single source of truth for a running CAD export's defensive state: the intake gate
    /// the export manager arms while its export is in flight and disarms when it finishes,
    /// and the cancellation flag. Delegates to the shared
    /// <see cref="Common.CancellationWindow"/>.
    /// </summary>
    internal static class CadExportCancellationService
    {
        /// <summary>
        /// One static window means only one export can be armed at a time; arming again replaces
        /// the previous identity and clears its request.
        /// </summary>
        private static readonly Common.CancellationWindow Window = new Common.CancellationWindow();

        /// <summary>
        /// True while a cancellable export has armed the window.
        /// </summary>
        internal static bool IsArmed => Window.IsOpen;

        /// <summary>
        /// Gets where the cancellation request came from, for the diagnostic line, or null
        /// when nothing has been requested.
        /// </summary>
        internal static string RequestSource => Window.RequestSource;

        /// <summary>
        /// Gets when the cancellation request arrived, for the wire envelope's timestamp, or
        /// null when nothing has been requested.
        /// </summary>
        internal static DateTime? RequestedAtUtc => Window.RequestedAtUtc;

        /// <summary>
        /// Gets when the first checkpoint observed a requested cancellation.
        /// </summary>
        internal static DateTime? CheckpointReachedAtUtc => Window.CheckpointReachedAtUtc;

        internal static string CheckpointStage => Window.CheckpointStage;

        /// <summary>
        /// Opens the window for an export, clearing any request left from a previous one.
        /// </summary>
        /// <param name="exportName">The user-visible name of the export, e.g. "feature-line export".</param>
        /// <param name="exportSessionId">The per-launch session id, when the caller has one.</param>
        internal static void Arm(string exportName, int? exportSessionId) =>
            Window.Open(exportName, exportSessionId);

        /// <summary>
        /// Closes the window once the export has reached a terminal status of its own, so a
        /// cancel landing after the export finished is not accepted as a request for an export
        /// that is no longer in flight. A close naming a different export than the open one
        /// is ignored.
        /// </summary>
        /// <param name="exportName">The export the caller is finishing, or null/whitespace to skip the identity check.</param>
        /// <param name="exportSessionId">The per-launch session id of the export the caller is finishing, or null to skip the identity check.</param>
        internal static void Disarm(string exportName = null, int? exportSessionId = null) =>
            Window.Close(exportName, exportSessionId);

        /// <summary>
        /// True once a cancellation request has landed. Latches by design. A single volatile
        /// read, so checkpoint polling stays cheap. Returns false when nothing is armed or no
        /// request has landed.
        /// </summary>
        internal static bool IsCancellationRequested() => Window.IsCancellationRequested();

        /// <summary>
        /// The cancel path's entry point. Accepts a request only while a cancellable export
        /// is armed.
        /// </summary>
        /// <param name="exportName">The export the caller is cancelling, or null/whitespace when the caller does not attribute one.</param>
        /// <param name="exportSessionId">The per-launch session id of the export the caller is cancelling, or null when the caller does not attribute one.</param>
        /// <param name="source">Where the request came from, recorded for diagnostics.</param>
        internal static CancelRequestOutcome Request(string exportName, int? exportSessionId, string source) =>
            Window.Request(exportName, exportSessionId, source);

        /// <summary>
        /// Throws <see cref="ExportCancelledException"/> when a cancellation has been requested,
        /// tagging the checkpoint for the diagnostic line. A no-op when no request has
        /// landed, so uncancelled exports pay one read per checkpoint.
        /// </summary>
        internal static void ThrowIfRequested(string stage)
        {
            // Stopping fires before RecordCheckpoint, so it normally runs once per request, but
            // two threads reaching checkpoints together can both see no checkpoint and invoke it
            // twice.
            if (Window.IsCancellationRequested() && !Window.CheckpointReachedAtUtc.HasValue)
            {
                // A throwing Stopping handler escapes here before the checkpoint is recorded and
                // before ExportCancelledException is thrown.
                Stopping?.Invoke();
            }

            Window.ThrowIfExportCancelled(stage);
        }

        /// <summary>
        /// Invoked when a requested cancellation reaches a checkpoint before any checkpoint
        /// has been recorded.
        /// </summary>
        internal static Action Stopping { get; set; }
    }
}
