/*
 * Reference-counts event subscriptions on CAD objects, keyed by a trimmed, upper-cased handle, and
 * stamps each live subscription with a generation number. Register returns ShouldAttach true only
 * when the key is new. Release hands back a detach request once the last owner leaves. The caller
 * checks that request with ShouldSkipDetach, uses NextRetry for another attempt, and calls
 * CompleteDetach to drop the entry. Incoming events pass through ShouldProcessEvent or
 * TryCaptureEventGeneration, which refuse them during suppression scopes, shutdown mode or a
 * generation change. All shared state is read and written under the single _syncRoot lock.
 */
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    internal struct EdgeEventRegistration
    {
        public EdgeEventRegistration(string handle, long generation, bool shouldAttach)
        {
            Handle = handle;
            Generation = generation;
            ShouldAttach = shouldAttach;
        }

        public string Handle { get; private set; }
        public long Generation { get; private set; }
        public bool ShouldAttach { get; private set; }

        /// <summary>
        /// Generation 0 is never handed out by the registry, because generations start at 1, so
        /// Ignored can be told apart from any real registration.
        /// </summary>
        public static readonly EdgeEventRegistration Ignored = new EdgeEventRegistration(null, 0, false);
    }

    internal struct EdgeEventDetachRequest
    {
        public EdgeEventDetachRequest(string handle, string objectKind, long generation, int attempt, string subscriptionKey = null)
        {
            Handle = handle;
            ObjectKind = objectKind;
            Generation = generation;
            Attempt = attempt;
            // When no subscription key is given the handle is used as the key, so a request built
            // from a handle alone still finds its registry entry.
            SubscriptionKey = subscriptionKey ?? handle;
        }

        public string Handle { get; private set; }
        public string SubscriptionKey { get; private set; }
        public string ObjectKind { get; private set; }
        public long Generation { get; private set; }
        public int Attempt { get; private set; }
        /// <summary>
        /// None has a null key and generation 0, so HasValue is false for it and for any request
        /// not issued by Release.
        /// </summary>
        public bool HasValue { get { return !string.IsNullOrEmpty(SubscriptionKey) && Generation > 0; } }

        public static readonly EdgeEventDetachRequest None = new EdgeEventDetachRequest(null, null, 0, 0);
    }

    internal struct EdgeEventLifecycleDiagnostics
    {
        public EdgeEventLifecycleDiagnostics(
            int registeredCadObjectCount,
            int pendingDetachCount,
            int processingSuppressionCount,
            bool applicationShutdownMode,
            long staleEventDropCount,
            long detachFailureCount)
        {
            RegisteredCadObjectCount = registeredCadObjectCount;
            PendingDetachCount = pendingDetachCount;
            ProcessingSuppressionCount = processingSuppressionCount;
            ApplicationShutdownMode = applicationShutdownMode;
            StaleEventDropCount = staleEventDropCount;
            DetachFailureCount = detachFailureCount;
        }

        public int RegisteredCadObjectCount { get; private set; }
        public int PendingDetachCount { get; private set; }
        public int ProcessingSuppressionCount { get; private set; }
        public bool ApplicationShutdownMode { get; private set; }
        public long StaleEventDropCount { get; private set; }
        public long DetachFailureCount { get; private set; }
    }

    internal sealed class EdgeEventLifecycleRegistry
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Keys are compared ignoring case, and NormalizeHandle also trims and upper-cases them, so
        /// " 1a2 " and "1A2" share one entry.
        /// </summary>
        private readonly Dictionary<string, SubscriptionState> _subscriptions =
            new Dictionary<string, SubscriptionState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pre-incremented before use, so the first generation is 1 and 0 can mean "none" or "don't
        /// compare".
        /// </summary>
        private long _nextGeneration;
        private long _staleEventDropCount;
        private long _detachFailureCount;
        /// <summary>
        /// Nesting depth of live suppression scopes; events are processed only while it is zero.
        /// </summary>
        private int _processingSuppressionCount;
        private bool _applicationShutdownMode;

        internal EdgeEventRegistration Register(
            string subscriptionKey,
            string objectKind,
            string handle = null)
        {
            // The handle falls back to the key before normalizing; a key that is null or
            // whitespace returns Ignored without touching any state.
            subscriptionKey = NormalizeHandle(subscriptionKey);
            handle = NormalizeHandle(handle ?? subscriptionKey);
            if (String.IsNullOrEmpty(subscriptionKey))
                return EdgeEventRegistration.Ignored;

            lock (_syncRoot)
            {
                SubscriptionState state;
                if (_subscriptions.TryGetValue(subscriptionKey, out state))
                {
                    // Reviving an entry whose owners dropped to zero gives it a new generation,
                    // which invalidates the old detach request. Example: the key is registered at
                    // gen 1, then released, giving a request at gen 1. A new Register moves the
                    // entry to gen 2, so ShouldSkipDetach returns true for the old request and
                    // CompleteDetach leaves the entry in place.
                    if (state.OwnerCount <= 0)
                        state.Generation = ++_nextGeneration;

                    state.OwnerCount++;
                    state.PendingDetach = false;
                    return new EdgeEventRegistration(handle, state.Generation, false);
                }

                // A missing or blank object kind defaults to "DBObject".
                state = new SubscriptionState
                {
                    Generation = ++_nextGeneration,
                    ObjectKind = String.IsNullOrWhiteSpace(objectKind) ? "DBObject" : objectKind,
                    OwnerCount = 1
                };
                _subscriptions[subscriptionKey] = state;
                return new EdgeEventRegistration(handle, state.Generation, true);
            }
        }

        internal EdgeEventDetachRequest Release(string subscriptionKey, string handle = null)
        {
            subscriptionKey = NormalizeHandle(subscriptionKey);
            handle = NormalizeHandle(handle ?? subscriptionKey);
            if (String.IsNullOrEmpty(subscriptionKey))
                return EdgeEventDetachRequest.None;

            lock (_syncRoot)
            {
                SubscriptionState state;
                if (!_subscriptions.TryGetValue(subscriptionKey, out state))
                    return EdgeEventDetachRequest.None;

                // The guard keeps OwnerCount at or above zero when there are more releases than
                // registrations.
                if (state.OwnerCount > 0)
                    state.OwnerCount--;
                // In shutdown mode no detach request is issued and the entry stays in the
                // dictionary.
                if (state.OwnerCount > 0 || _applicationShutdownMode)
                    return EdgeEventDetachRequest.None;

                // PendingDetach lets GetDiagnostics count entries that are waiting for
                // CompleteDetach; a new Register clears it.
                state.PendingDetach = true;
                return new EdgeEventDetachRequest(handle, state.ObjectKind, state.Generation, 0, subscriptionKey);
            }
        }

        /// <summary>
        /// Disposing the returned scope ends its suppression; scopes nest through a counter, so
        /// processing resumes only after all of them are disposed.
        /// </summary>
        internal IDisposable SuspendProcessing()
        {
            return new ProcessingSuppressionScope(this);
        }

        /// <summary>
        /// There is no way to leave shutdown mode once it is set; event processing and detaches
        /// stay off from then on.
        /// </summary>
        internal void EnterApplicationShutdownMode()
        {
            lock (_syncRoot)
                _applicationShutdownMode = true;
        }

        internal bool ShouldProcessEvent(string subscriptionKey)
        {
            // Passing 0 skips the generation comparison, so only suppression, shutdown and
            // ownership are checked.
            return ShouldProcessEvent(subscriptionKey, 0);
        }

        /// <summary>
        /// The captured generation can later be passed to ShouldProcessEvent to find out whether
        /// the key was released and registered again in the meantime.
        /// </summary>
        internal bool TryCaptureEventGeneration(string subscriptionKey, out long generation)
        {
            generation = 0;
            subscriptionKey = NormalizeHandle(subscriptionKey);
            if (String.IsNullOrEmpty(subscriptionKey))
                return false;

            lock (_syncRoot)
            {
                SubscriptionState state;
                if (!CanProcessEvent(subscriptionKey, out state))
                    return false;

                generation = state.Generation;
                return true;
            }
        }

        internal bool ShouldProcessEvent(string subscriptionKey, long expectedGeneration)
        {
            subscriptionKey = NormalizeHandle(subscriptionKey);
            if (String.IsNullOrEmpty(subscriptionKey))
                return false;

            lock (_syncRoot)
            {
                SubscriptionState state;
                if (!CanProcessEvent(subscriptionKey, out state))
                    return false;

                // Example: gen 3 is captured, then the key is released and registered again at gen
                // 4. The mismatch drops the event and adds one to the stale count.
                if (expectedGeneration > 0 && state.Generation != expectedGeneration)
                {
                    _staleEventDropCount++;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The caller must already hold _syncRoot. A drop caused by suppression or shutdown is not
        /// counted as stale; a drop for a missing entry or one with no owners is counted.
        /// </summary>
        private bool CanProcessEvent(string subscriptionKey, out SubscriptionState state)
        {
            state = null;
            if (_applicationShutdownMode || _processingSuppressionCount > 0)
                return false;
            if (!_subscriptions.TryGetValue(subscriptionKey, out state) || state.OwnerCount <= 0)
            {
                _staleEventDropCount++;
                return false;
            }
            return true;
        }

        internal bool ShouldSkipDetach(EdgeEventDetachRequest request)
        {
            if (!request.HasValue)
                return true;

            lock (_syncRoot)
            {
                if (_applicationShutdownMode)
                    return true;

                SubscriptionState state;
                if (!_subscriptions.TryGetValue(request.SubscriptionKey, out state))
                    return true;

                // The request is skipped if the key was re-registered, whether through a new
                // generation or through owners coming back under the same generation.
                return state.Generation != request.Generation || state.OwnerCount > 0;
            }
        }

        /// <summary>
        /// This only copies the request with Attempt raised by one; registry state is not
        /// consulted, so ShouldSkipDetach should be checked again before retrying.
        /// </summary>
        internal EdgeEventDetachRequest NextRetry(EdgeEventDetachRequest request)
        {
            if (!request.HasValue)
                return EdgeEventDetachRequest.None;

            return new EdgeEventDetachRequest(request.Handle, request.ObjectKind, request.Generation, request.Attempt + 1, request.SubscriptionKey);
        }

        internal void CompleteDetach(EdgeEventDetachRequest request)
        {
            if (!request.HasValue)
                return;

            lock (_syncRoot)
            {
                SubscriptionState state;
                if (!_subscriptions.TryGetValue(request.SubscriptionKey, out state))
                    return;
                // The entry is removed only if it is still at the request's generation with no
                // owners, so a re-registration made after Release survives a late completion.
                if (state.Generation == request.Generation && state.OwnerCount == 0)
                    _subscriptions.Remove(request.SubscriptionKey);
            }
        }

        internal void RecordDetachFailure()
        {
            // This only bumps a counter; the entry stays pending until CompleteDetach.
            lock (_syncRoot)
                _detachFailureCount++;
        }

        internal EdgeEventLifecycleDiagnostics GetDiagnostics()
        {
            lock (_syncRoot)
            {
                int pending = 0;
                foreach (SubscriptionState state in _subscriptions.Values)
                {
                    if (state.PendingDetach && state.OwnerCount == 0)
                        pending++;
                }
                return new EdgeEventLifecycleDiagnostics(
                    _subscriptions.Count,
                    pending,
                    _processingSuppressionCount,
                    _applicationShutdownMode,
                    _staleEventDropCount,
                    _detachFailureCount);
            }
        }

        private void EnterSuppression()
        {
            lock (_syncRoot)
                _processingSuppressionCount++;
        }

        private void ExitSuppression()
        {
            lock (_syncRoot)
            {
                // The guard keeps the count from going negative on unmatched exits.
                if (_processingSuppressionCount > 0)
                    _processingSuppressionCount--;
            }
        }

        private static string NormalizeHandle(string handle)
        {
            // Null or whitespace becomes the empty string, which every caller treats as "ignore".
            return !String.IsNullOrWhiteSpace(handle) ? handle.Trim().ToUpperInvariant() : String.Empty;
        }

        private sealed class ProcessingSuppressionScope : IDisposable
        {
            private readonly EdgeEventLifecycleRegistry _registry;
            private bool _disposed;

            internal ProcessingSuppressionScope(EdgeEventLifecycleRegistry registry)
            {
                _registry = registry;
                _registry.EnterSuppression();
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so one scope cannot lower the count twice and end
                // another scope's suppression.
                if (_disposed) return;
                _disposed = true;
                _registry.ExitSuppression();
            }
        }

        /// <summary>
        /// This is a class, not a struct, so changes made through the reference from TryGetValue
        /// persist in the dictionary without writing the entry back.
        /// </summary>
        private sealed class SubscriptionState
        {
            public long Generation { get; set; }
            public string ObjectKind { get; set; }
            public int OwnerCount { get; set; }
            public bool PendingDetach { get; set; }
        }
    }
}
