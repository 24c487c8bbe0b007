using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Cancellation.Checks
{
    /// <summary>
    /// Cancellation for the multi-step Checks commands.
    ///
    /// Checks operations opt in around their own body with a run scope; with no open
    /// scope every operation behaves exactly as before.
    ///
    /// On a cancelled run the registered compensations run, most recent first, and a
    /// registered restart command is sent back to the run's drawing.
    /// </summary>
    public static class ChecksCancellation
    {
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
                // FinishRun runs outside the core's gate, so a compensation that calls back into
                // ChecksCancellation cannot deadlock.
                FinishRun(_core.EndRun());
            }
        }

        private static readonly ChecksCancellationCore _core = new ChecksCancellationCore();

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Opens the run's cancellation window. Keep the run between it and its
        /// compensations: cancelling and OnCancelled have no effect without an open run.
        ///
        /// restartCommand is the Checks command line to replay after a cancelled run -
        /// null means there is no resume behavior declared, so a cancel ends the run as if
        /// it had completed.
        /// </summary>
        public static IDisposable BeginRun(Document document, string restartCommand)
        {
            // Nested calls return a scope too; its Dispose only lowers the depth.
            _core.BeginRun(document, restartCommand);
            return new RunScope();
        }

        public static void Cancel(string source = "webview")
        {
            CancelRequestOutcome outcome = _core.Cancel(source);
            _logger.LogOperation("ChecksCancellation.Cancel", $"Cancel requested from {source}: {outcome}.");
        }

        public static bool IsCancellationRequested()
        {
            return _core.IsCancellationRequested();
        }

        /// <summary>
        /// Registers the file's prior contents as this run's compensation, so leaving the
        /// file exactly as found is one mechanism rather than one per call site. Only the
        /// first registration for a path holds: a later write within the same run cannot
        /// record the pre-run contents, because by then the run has already changed them.
        /// </summary>
        public static void ProtectFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // The full path is the claim key, so relative and absolute spellings of the same file
            // share one claim. The claim is case-insensitive.
            string full = Path.GetFullPath(path);
            // The claim also fails outside a run. In that case nothing is read or registered.
            if (!_core.TryClaim("file:" + full))
            {
                return;
            }

            // Reads the whole file into memory now. A file that did not exist is deleted again on
            // cancel.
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
        /// Registers teardown that should run only if the active run ends cancelled.
        /// Ignored outside a run, so instrumented helpers stay callable from command
        /// surfaces that never armed cancellation.
        /// </summary>
        public static void OnCancelled(Action compensation)
        {
            _core.OnCancelled(compensation);
        }

        private static void FinishRun(ChecksRunEnd end)
        {
            if (!end.IsOutermost || !end.Cancelled)
            {
                return;
            }

            foreach (Action compensation in end.Compensations)
            {
                try
                {
                    // Each compensation is isolated, so one failure does not stop the older ones
                    // from running.
                    compensation();
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException)
                                           && !(ex is StackOverflowException)
                                           && !(ex is System.Threading.ThreadAbortException))
                {
                    _logger.LogError("ChecksCancellation.Compensate",
                        "Failed to undo a cancelled run's side effect.", ex);
                }
            }

            if (end.RestartCommand == null)
            {
                // No resume declared - the run ends cancelled and stays ended.
                return;
            }

            // The drawing may have closed while the run was going. SendStringToExecute on a
            // disposed document is avoided.
            if (!(end.Document is Document document) || document.IsDisposed)
            {
                _logger.LogOperation("ChecksCancellation.Restart",
                    "Not restarting " + end.RestartCommand + ": the run's drawing is no longer open.");
                return;
            }

            try
            {
                _logger.LogOperation("ChecksCancellation.Restart", "Restarting " + end.RestartCommand + " after cancel.");
                // The trailing space acts as Enter to submit the command. The arguments are
                // activate true, wrapUpInactiveDoc false and echoCommand false.
                document.SendStringToExecute(end.RestartCommand + " ", true, false, false);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException)
                                       && !(ex is StackOverflowException)
                                       && !(ex is System.Threading.ThreadAbortException))
            {
                _logger.LogError("ChecksCancellation.Restart", "Failed to restart command.", ex);
            }
        }
    }
}
