/*
 * Keeps the cancel-and-replace state for three kinds of pending background work behind one lock.
 * Each Request or Replace call cancels and disposes the previous CancellationTokenSource before
 * creating a new one. Trim/extend delays and viewer-refresh workers also get an increasing int
 * token that callers check after waiting. This lets superseded work be recognized even if it
 * missed the cancellation. Dispose cancels whatever is still pending.
 */
#nullable disable
using System;
using System.Threading;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// Autofocus cancel/replace hafızasını ViewModel dışında tutar.
    /// Debounce süresini değil, hangi trim/extend isteğinin güncel olduğunu ve quiet-wait CTS'ini yönetir.
    /// </summary>
    internal sealed class AutofocusCoordinator : IDisposable
    {
        private readonly object _syncRoot = new object();
        private CancellationTokenSource _trimExtendDelayCts;
        private CancellationTokenSource _quietWaitCts;
        private CancellationTokenSource _viewerRefreshWorkerCts;
        /// <summary>
        /// Tokens start at 0, so the first request gets 1.
        /// </summary>
        private int _trimExtendDelayToken = 0;
        private int _viewerRefreshWorkerToken = 0;

        internal sealed class AutofocusDelayRequest
        {
            public int Token { get; set; }
            public string AnchorIssueId { get; set; }
            public string TraceSessionId { get; set; }
            public CancellationToken CancellationToken { get; set; }
        }

        /// <summary>
        /// Example: two calls return tokens 1 and 2, and the first request's token is cancelled. A
        /// caller holding 1 that still finishes its delay sees IsCurrentTrimExtendDelay(1) return
        /// false.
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

        public int CancelTrimExtendDelay()
        {
            lock (_syncRoot)
            {
                // Bumping the token as well as cancelling invalidates any request that already
                // passed its wait. The new value is returned to the caller.
                _trimExtendDelayToken++;
                CancelAndDispose(ref _trimExtendDelayCts);
                return _trimExtendDelayToken;
            }
        }

        /// <summary>
        /// The returned source stays owned by this object. The next ReplaceQuietWait,
        /// CancelQuietWait or Dispose cancels and disposes it.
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

        public bool CancelQuietWait()
        {
            lock (_syncRoot)
            {
                // Reports whether a quiet wait was outstanding, so a second call in a row returns
                // false.
                bool hadPending = _quietWaitCts != null;
                CancelAndDispose(ref _quietWaitCts);
                return hadPending;
            }
        }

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
        /// An already disposed source is tolerated. The field is always set to null through the
        /// ref, so later calls see nothing pending.
        /// </summary>
        private static void CancelAndDispose(ref CancellationTokenSource cts)
        {
            if (cts == null) return;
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
    }
}
