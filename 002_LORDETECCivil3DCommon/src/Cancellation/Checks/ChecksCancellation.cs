namespace LORDETEC.Civil3D.Common.Cancellation.Checks
{
    using System;
    using System.IO;
    using System.Threading;
    using Autodesk.AutoCAD.ApplicationServices;
    using LORDETEC.Civil3D.Common.Loggers;

    /// <summary>
    /// Cancellation for the QA checks command: the AutoCAD-facing surface over
    /// <see cref="ChecksCancellationCore"/>. A cancel latches a request; when the outermost
    /// run ends, the registered compensations run in reverse order and the checks command
    /// is re-issued on the same drawing.
    /// </summary>
    public static class ChecksCancellation
    {
        private static readonly ChecksCancellationCore _core = new ChecksCancellationCore();
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Enters one command's checks run and returns the scope that closes it. Runs entered
        /// while another is open are nested. Dispose after the catches have read
        /// <see cref="IsCancellationRequested"/>: closing the window first would hide a
        /// latched cancel from them.
        /// </summary>
        public static IDisposable BeginRun(Document document, string restartCommand)
        {
            // Nested calls get their own scope; only the outermost scope's disposal triggers
            // compensation and restart.
            _core.BeginRun(document, restartCommand);
            return new RunScope();
        }

        /// <summary>
        /// The cancel path's application-scope entry point. Safe to call outside a run:
        /// <see cref="CancelRequestOutcome.NothingInFlight"/> answers a cancel that lands
        /// between commands.
        /// </summary>
        public static void Cancel(string source = "webview")
        {
            CancelRequestOutcome outcome = _core.Cancel(source);
            _logger.LogOperation(nameof(ChecksCancellation) + ".Cancel",
                $"Cancel requested from {source}: {outcome}.");
        }

        /// <summary>
        /// The checkpoint poll, for catch guards that must classify an abort without handling it.
        /// </summary>
        public static bool IsCancellationRequested()
        {
            return _core.IsCancellationRequested();
        }

        /// <summary>
        /// Snapshots the file's current bytes and registers an undo of the coming write if a
        /// cancel ends the run: the prior bytes are restored, or a file that did not exist is
        /// deleted. Each path is claimed once per run. Outside an active run this is a no-op.
        /// </summary>
        public static void ProtectFile(string path)
        {
            // The key uses the full path, so relative and absolute spellings of one file are
            // claimed once per run.
            if (string.IsNullOrWhiteSpace(path) || !_core.TryClaim("file:" + Path.GetFullPath(path)))
            {
                return;
            }

            // Existing bytes are read at claim time, so ProtectFile must be called before the
            // write it guards; a read failure propagates to the caller.
            byte[] original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            _core.OnCancelled(() =>
            {
                if (original != null)
                {
                    File.WriteAllBytes(path, original);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            });
        }

        /// <summary>
        /// Registers one undo action, to run if a cancel ends this run. It is a no-op
        /// outside a checks run.
        /// </summary>
        public static void OnCancelled(Action compensation)
        {
            _core.OnCancelled(compensation);
        }

        /// <summary>
        /// Runs after EndRun returns, outside the core's lock, so compensations and the restart can
        /// begin or enter a new run without deadlocking.
        /// </summary>
        private static void FinishRun(ChecksRunEnd end)
        {
            if (!end.IsOutermost || !end.Cancelled)
            {
                return;
            }

            // Undo before relaunch, so the restart begins from the pre-run state.
            if (end.Compensations != null)
            {
                foreach (Action compensation in end.Compensations)
                {
                    try
                    {
                        // Each compensation is isolated, so one failing undo does not skip the
                        // rest or the restart.
                        compensation();
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException) && !(ex is ThreadAbortException))
                    {
                        _logger.LogError(nameof(ChecksCancellation) + ".Compensate",
                            "Failed to undo a cancelled run's side effect.", ex);
                    }
                }
            }

            // Re-issue the checks command on the same drawing.
            if (end.RestartCommand == null)
            {
                return;
            }

            var drawing = end.Document as Document;
            if (drawing == null || drawing.IsDisposed)
            {
                // The drawing is gone; there is no editor to restart on.
                _logger.LogOperation(nameof(ChecksCancellation) + ".Restart",
                    $"Not restarting {end.RestartCommand}: the run's drawing is no longer open.");
                return;
            }

            try
            {
                _logger.LogOperation(nameof(ChecksCancellation) + ".Restart",
                    "Restarting " + end.RestartCommand + " after cancel.");
                // The trailing space submits the command; the restart is queued for the editor
                // rather than run inline, after the current command finishes.
                drawing.SendStringToExecute(end.RestartCommand + " ", true, false, false);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException) && !(ex is ThreadAbortException))
            {
                _logger.LogError(nameof(ChecksCancellation) + ".Restart",
                    "Failed to restart command.", ex);
            }
        }

        private sealed class RunScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // The scope's own flag makes double disposal harmless, so a second dispose cannot
                // decrement a later run's depth.
                FinishRun(_core.EndRun());
            }
        }
    }
}
