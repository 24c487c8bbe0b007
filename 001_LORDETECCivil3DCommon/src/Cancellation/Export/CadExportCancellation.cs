using System;

namespace LORDETEC.Civil3D.Common.Cancellation.Export
{
    /// <summary>
    /// Thrown at an export checkpoint when an export cancel was requested.
    ///
    /// The stage travels so callers can say where the export stopped rather than only
    /// that it was cancelled.
    /// </summary>
    public sealed class ExportCancelledException : Exception
    {
        public ExportCancelledException(string stage)
            : base("Export cancelled by the user at stage '" + (stage ?? "unknown") + "'.")
        {
            Stage = stage ?? "unknown";
        }

        public string Stage { get; }
    }

    /// <summary>
    /// WebView-facing vocabulary for CAD export cancellation.
    /// </summary>
    internal static class CadExportCancellationExtensions
    {
        internal static void ThrowIfExportCancelled(this CancellationWindow window, string stage)
        {
            if (window.IsCancellationRequested())
            {
                // The checkpoint is recorded before throwing, so CheckpointStage names the first
                // stage that observed the cancel.
                window.RecordCheckpoint(stage);
                throw new ExportCancelledException(stage);
            }
        }

        /// <summary>
        /// Stable strings sent to the webview. These do not track the enum's member names,
        /// so a rename cannot silently change what the webview receives.
        /// </summary>
        internal static string ToExportWireValue(this CancelRequestOutcome outcome)
        {
            switch (outcome)
            {
                case CancelRequestOutcome.Accepted:
                    return "Accepted";
                case CancelRequestOutcome.AlreadyRequested:
                    return "AlreadyRequested";
                case CancelRequestOutcome.NothingInFlight:
                    return "NoExportInFlight";
                case CancelRequestOutcome.DifferentOperation:
                    return "DifferentExport";
                default:
                    // Members without a mapping fall back to the enum name.
                    return outcome.ToString();
            }
        }
    }

    /// <summary>
    /// The CAD/file export cancellation service.
    ///
    /// It carries no per-operation cancellation logic of its own - each processing step
    /// decides where its checkpoints go.
    /// </summary>
    internal static class CadExportCancellationService
    {
        private static readonly CancellationWindow Window = new CancellationWindow();

        internal static bool IsArmed => Window.IsOpen;

        /// <summary>Which control path asked.</summary>
        internal static string RequestSource => Window.RequestSource;

        internal static DateTime? RequestedAtUtc => Window.RequestedAtUtc;

        internal static DateTime? CheckpointReachedAtUtc => Window.CheckpointReachedAtUtc;

        internal static string CheckpointStage => Window.CheckpointStage;

        internal static void Arm(string exportName, int? exportSessionId)
        {
            Window.Open(exportName, exportSessionId);
        }

        internal static void Disarm(string exportName = null, int? exportSessionId = null)
        {
            Window.Close(exportName, exportSessionId);
        }

        internal static bool IsCancellationRequested()
        {
            return Window.IsCancellationRequested();
        }

        internal static CancelRequestOutcome Request(string exportName, int? exportSessionId, string source)
        {
            return Window.Request(exportName, exportSessionId, source);
        }

        /// <summary>
        /// Invoked when a cancelled checkpoint is reached before any checkpoint has been
        /// recorded, so the host can report that the stop was reached.
        /// </summary>
        internal static Action Stopping { get; set; }

        internal static void ThrowIfRequested(string stage)
        {
            // Stopping fires only at the first cancelled checkpoint. Later checkpoints see a
            // recorded time and skip it.
            if (Window.IsCancellationRequested() && !Window.CheckpointReachedAtUtc.HasValue)
            {
                Stopping?.Invoke();
            }

            // Throws ExportCancelledException when a cancel was requested; otherwise returns
            // normally.
            Window.ThrowIfExportCancelled(stage);
        }
    }
}
