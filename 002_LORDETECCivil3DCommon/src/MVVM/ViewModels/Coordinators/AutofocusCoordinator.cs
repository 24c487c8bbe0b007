/*
 * Manages three independent cancellable operations under one lock: a trim/extend delay, a quiet
 * wait and a viewer refresh worker. Replacing an operation cancels and disposes the previous token
 * source before creating a new one. The delay and the worker also carry an int generation counter,
 * so a caller that has finished waiting can ask whether it has been superseded. Dispose cancels
 * all three sources but leaves the counters unchanged.
 */
using System;
using System.Threading;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    internal sealed class AutofocusCoordinator : IDisposable
    {
        private readonly object _syncRoot = new object();

        private CancellationTokenSource _trimExtendDelayCts;
        private CancellationTokenSource _quietWaitCts;
        private CancellationTokenSource _viewerRefreshWorkerCts;
        private int _trimExtendDelayToken;
        private int _viewerRefreshWorkerToken;

        /// <summary>
        /// The returned Token identifies this request. A later request or cancel increments the
        /// counter, and IsCurrentTrimExtendDelay then returns false for this token.
        /// </summary>
        public AutofocusDelayRequest RequestTrimExtendDelay(string anchorIssueId, string traceSessionId)
        {
            lock (_syncRoot)
            {
                CancelAndDispose(ref _trimExtendDelayCts);
                _trimExtendDelayCts = new CancellationTokenSource();
                _trimExtendDelayToken++;
                return new AutofocusDelayRequest
                {
                    Token = _trimExtendDelayToken,
                    AnchorIssueId = anchorIssueId,
                    TraceSessionId = traceSessionId,
                    CancellationToken = _trimExtendDelayCts.Token
                };
            }
        }

        public bool IsCurrentTrimExtendDelay(int token)
        {
            lock (_syncRoot)
            {
                return token == _trimExtendDelayToken;
            }
        }

        /// <summary>
        /// The counter is incremented even when no delay is pending. For example, a request given
        /// token 3 is stale once this returns 4.
        /// </summary>
        public int CancelTrimExtendDelay()
        {
            lock (_syncRoot)
            {
                _trimExtendDelayToken++;
                CancelAndDispose(ref _trimExtendDelayCts);
                return _trimExtendDelayToken;
            }
        }

        /// <summary>
        /// The returned source is still owned here and is disposed by the next replace, a cancel or
        /// Dispose. Callers should not dispose it themselves.
        /// </summary>
        public CancellationTokenSource ReplaceQuietWait()
        {
            lock (_syncRoot)
            {
                CancelAndDispose(ref _quietWaitCts);
                _quietWaitCts = new CancellationTokenSource();
                return _quietWaitCts;
            }
        }

        /// <summary>
        /// Returns true only if a quiet wait existed to cancel.
        /// </summary>
        public bool CancelQuietWait()
        {
            lock (_syncRoot)
            {
                var wasActive = _quietWaitCts != null;
                CancelAndDispose(ref _quietWaitCts);
                return wasActive;
            }
        }

        /// <summary>
        /// The source and the generation token are returned together. A worker compares its token
        /// with IsCurrentViewerRefreshWorker before applying results.
        /// </summary>
        public int ReplaceViewerRefreshWorker(out CancellationTokenSource cancellationSource)
        {
            lock (_syncRoot)
            {
                CancelAndDispose(ref _viewerRefreshWorkerCts);
                _viewerRefreshWorkerCts = new CancellationTokenSource();
                _viewerRefreshWorkerToken++;
                cancellationSource = _viewerRefreshWorkerCts;
                return _viewerRefreshWorkerToken;
            }
        }

        public bool IsCurrentViewerRefreshWorker(int token)
        {
            lock (_syncRoot)
            {
                return token == _viewerRefreshWorkerToken;
            }
        }

        public int CancelViewerRefreshWorker()
        {
            lock (_syncRoot)
            {
                _viewerRefreshWorkerToken++;
                CancelAndDispose(ref _viewerRefreshWorkerCts);
                return _viewerRefreshWorkerToken;
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                CancelAndDispose(ref _trimExtendDelayCts);
                CancelAndDispose(ref _quietWaitCts);
                CancelAndDispose(ref _viewerRefreshWorkerCts);
            }
        }

        /// <summary>
        /// Taking the field by ref lets the helper null it out, so a repeated call finds null and
        /// returns. An ObjectDisposedException from Cancel is ignored, and the source is disposed
        /// either way.
        /// </summary>
        private static void CancelAndDispose(ref CancellationTokenSource cts)
        {
            if (cts == null)
            {
                return;
            }

            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                cts.Dispose();
                cts = null;
            }
        }

        internal sealed class AutofocusDelayRequest
        {
            public int Token { get; set; }
            public string AnchorIssueId { get; set; }
            public string TraceSessionId { get; set; }
            public CancellationToken CancellationToken { get; set; }
        }
    }
}
