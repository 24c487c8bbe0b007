using System;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Identifies one edited-drawing state for the pane's open document,
    /// surviving only as long as Grading Tool Logic's per-drawing document
    /// scope. Every acknowledged database change advances this revision
    /// (observed from ObjectModified/ObjectErased/ObjectAppended, which fire
    /// only after a transaction commits), while a new epoch starts whenever
    /// the scope restarts after a full close/reopen.
    ///
    /// Pane-connect, palette-switch, and active-document switch never restart
    /// the scope, so none of them mints a new epoch. A 2D-to-3D drawing reopen
    /// restarts the scope and therefore a new epoch, because 2D and 3D are
    /// separate drawing objects for the same saved source file.
    /// </summary>
    public static class DrawingRevisionTracker
    {
        /// <summary>
        /// One lock guards key, epoch and counter together so readers never see an epoch paired
        /// with another document's counter.
        /// </summary>
        private static readonly object _gate = new object();

        private static string _documentKey;
        private static string _epoch;
        private static long _counter;

        /// <summary>
        /// Starts a fresh epoch for <paramref name="documentKey"/> (the open
        /// document's file path), zeroing the revision counter. Called on
        /// document activation and when a drawing-scoped edit session ends.
        /// </summary>
        public static void Start(string documentKey)
        {
            lock (_gate)
            {
                _documentKey = documentKey ?? string.Empty;
                // A fresh GUID epoch makes revisions from an earlier scope unequal even when
                // counters coincide, such as both being 0.
                _epoch = Guid.NewGuid().ToString("N");
                _counter = 0;
            }
        }

        /// <summary>
        /// Clears the current epoch, so every consumer starts stale until the
        /// next drawing edit session begins and leaves nothing orphaned once it
        /// ends.
        /// </summary>
        public static void Stop()
        {
            lock (_gate)
            {
                _documentKey = null;
                _epoch = null;
                _counter = 0;
            }
        }

        /// <summary>
        /// Records one acknowledged database change against the current epoch.
        /// A no-op when no epoch is active, so it is safe to call from
        /// always-subscribed change handlers outside an edit session.
        /// </summary>
        public static void NoteChange()
        {
            lock (_gate)
            {
                // Changes outside an active epoch are not counted, so the counter always starts at
                // 0 for a new epoch.
                if (_epoch == null) return;
                _counter++;
            }
        }

        /// <summary>
        /// The epoch id for the current revision, or null when no epoch is
        /// active or the active epoch belongs to a different document.
        /// </summary>
        public static string CurrentEpoch(string documentKey)
        {
            lock (_gate)
            {
                if (_epoch == null) return null;
                // Document keys compare case-insensitively, so path casing differences still
                // match.
                return string.Equals(_documentKey, documentKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    ? _epoch
                    : null;
            }
        }

        /// <summary>
        /// The current counter, or -1 when no epoch is active or the active
        /// epoch belongs to a different document.
        /// </summary>
        public static long CurrentRevision(string documentKey)
        {
            lock (_gate)
            {
                // -1 never equals a real counter, which starts at 0, so a mismatch cannot look
                // current.
                if (_epoch == null) return -1;
                return string.Equals(_documentKey, documentKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    ? _counter
                    : -1;
            }
        }
    }
}
