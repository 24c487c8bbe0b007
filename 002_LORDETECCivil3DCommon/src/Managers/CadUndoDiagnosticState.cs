/*
 * Holds one snapshot of document, transaction and undo-recording state, filled by
 * DocumentManager's capture methods and read to decide whether graphics flushes and undo
 * breadcrumbs proceed.
 */
namespace LORDETEC.Civil3D.Common.Managers;

internal sealed class CadUndoDiagnosticState
{
    internal string CommandInProgress { get; set; }
    internal bool UndoRecording { get; set; }
    internal int ActiveTransactionCount { get; set; }
    internal int OpenedObjectCount { get; set; }
    internal bool HasTopTransaction { get; set; }
    internal bool TopTransactionDisposed { get; set; }
    internal string DocumentName { get; set; }
}
