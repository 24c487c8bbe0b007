/*
 * Wraps one AutoCAD transaction and a document lock in a disposable scope, opened through
 * StartTransaction or StartReadOnlyTransaction and closed by Dispose. The constructor records the
 * transaction stack depth, takes a read or write lock, then starts a transaction. Complete and
 * Abort only set flags, and Dispose uses them to decide between commit and abort. Dispose runs
 * three stages in order: abort and dispose nested transactions left above this one, close and
 * dispose the owned transaction, then release the lock, keeping the first failure. Failures are
 * written as crash breadcrumbs by RecordFault and rethrown wrapped in InvalidOperationException.
 */
namespace LORDETEC.Civil3D.Common.Managers
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using LORDETEC.Civil3D.Common.Helpers;
    using LORDETEC.Civil3D.Common.Services;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

    /// <summary>
    /// RAII scope for one AutoCAD database transaction and its document lock.
    /// </summary>
    public sealed class TransactionContext : IDisposable
    {
        /// <summary>
        /// Released last in Dispose, and released at once if starting the transaction fails, so a
        /// failed constructor does not leave the document locked.
        /// </summary>
        private DocumentLock? _documentLock;
        private Transaction? _transaction;
        private readonly Autodesk.AutoCAD.DatabaseServices.TransactionManager _transactionManager;
        /// <summary>
        /// Count of active transactions before this scope's own transaction started; at teardown
        /// the stack is expected to hold exactly one more than this, plus any nested transactions
        /// left open.
        /// </summary>
        private readonly int _startDepth;
        /// <summary>
        /// Dispose compares the current thread with this and throws on another thread before
        /// anything is closed; RecordFault queries the transaction manager only on this thread.
        /// </summary>
        private readonly int _creatingThreadId;
        private readonly string _documentName;
        private readonly string _ownerOperation;
        /// <summary>
        /// Complete and Abort only set these flags, and the commit or abort happens in
        /// DisposeOwnedTransaction; once Abort is requested, a later Complete is ignored.
        /// </summary>
        private bool _completeRequested;
        private bool _abortRequested;
        private readonly bool _readOnly;
        /// <summary>
        /// Set before teardown starts, so a second Dispose call returns at once even if the first
        /// one threw.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Starts a mutating AutoCAD transaction and document lock.
        /// </summary>
        public static TransactionContext StartTransaction(
            Document? document,
            [CallerMemberName] string? ownerOperation = null)
        {
            // CallerMemberName fills ownerOperation with the calling method's name when the caller
            // omits it; that name labels error messages and breadcrumbs.
            return new TransactionContext(document, ownerOperation, readOnly: false);
        }

        /// <summary>
        /// Starts a read-only AutoCAD transaction. Read scopes cannot commit.
        /// </summary>
        public static TransactionContext StartReadOnlyTransaction(
            Document? document,
            [CallerMemberName] string? ownerOperation = null)
        {
            return new TransactionContext(document, ownerOperation, readOnly: true);
        }

        private TransactionContext(Document? document, string? ownerOperation, bool readOnly)
        {
            if (document is null || document.IsDisposed)
            {
                throw new InvalidOperationException("Cannot start a transaction without an active AutoCAD document database.");
            }

            var database = document.Database;
            if (database is null || database.IsDisposed)
            {
                throw new InvalidOperationException("Cannot start a transaction without an active AutoCAD document database.");
            }

            _creatingThreadId = Environment.CurrentManagedThreadId;
            _documentName = document.Name;
            _ownerOperation = string.IsNullOrWhiteSpace(ownerOperation) ? "unknown" : ownerOperation!;
            _readOnly = readOnly;
            _transactionManager = database.TransactionManager;
            if (_transactionManager is null || _transactionManager.IsDisposed)
            {
                throw new InvalidOperationException("Cannot start a transaction while the AutoCAD transaction manager is disposed.");
            }
            // Sampled before this scope's transaction starts, so with no outer transactions the
            // value is 0 and the depth after start is 1.
            _startDepth = _transactionManager.NumberOfActiveTransactions;

            // A read lock is taken for read-only scopes and also for write scopes while
            // DrawingMutationScope.IsReadOnly is set; otherwise the default LockDocument call is
            // used.
            try
            {
                // Read-only scopes only take a read lock on the document.
                _documentLock = readOnly || DrawingMutationScope.IsReadOnly
                    ? document.LockDocument(DocumentLockMode.Read, null, null, false)
                    : document.LockDocument();
                _transaction = _transactionManager.StartTransaction();
            }
            catch (NullReferenceException ex)
            {
                // A NullReferenceException from AutoCAD is turned into an
                // InvalidOperationException naming the owner and recorded as a breadcrumb, after
                // the lock is dropped.
                DisposeDocumentLock();
                var transactionStartFailure = new InvalidOperationException(
                    $"AutoCAD refused to start a transaction for {_ownerOperation}; the document is not in a state where a transaction can be opened.",
                    ex);
                RecordFault("start", transactionStartFailure);
                throw transactionStartFailure;
            }
            catch
            {
                // Any other failure also releases the lock but rethrows the original exception
                // unchanged and records no breadcrumb.
                DisposeDocumentLock();
                throw;
            }
        }

        /// <summary>
        /// Gets the active transaction.
        /// </summary>
        public Transaction? Transaction => _transaction;

        /// <summary>
        /// Marks this scope as complete. The owned transaction is committed during Dispose.
        /// </summary>
        public void Complete()
        {
            // Read-only scopes throw here instead of ignoring the call, because their transaction
            // is always aborted in Dispose.
            if (_readOnly)
            {
                // A read-only transaction can never commit a database change.
                throw new InvalidOperationException(
                    "Read-only transaction scopes cannot be completed. CAGK-1486.");
            }

            // After Abort, Complete is a no-op, so the transaction is still aborted.
            if (_abortRequested)
            {
                return;
            }

            _completeRequested = true;
        }

        /// <summary>
        /// Marks this scope as abort-only. The owned transaction is aborted during Dispose.
        /// </summary>
        public void Abort()
        {
            _abortRequested = true;
            _completeRequested = false;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The check comes before _disposed is set, so a wrong-thread call throws and leaves
            // the scope undisposed for a later call on the creating thread.
            if (Environment.CurrentManagedThreadId != _creatingThreadId)
            {
                var threadFailure = new InvalidOperationException(
                    "CAD transaction scope must be disposed on the thread that created it.");
                RecordFault("wrong-thread-dispose", threadFailure);
                throw threadFailure;
            }

            _disposed = true;

            Exception? disposalFailure = null;
            var stackClosedUnderScope = false;
            // The nested finally blocks make each later stage run even when an earlier one throws;
            // ??= keeps only the first failure, and critical exceptions pass through unwrapped.
            try
            {
                // Unwind any nested transactions left open above this scope.
                disposalFailure = TryUnwindNestedTransactions(out stackClosedUnderScope);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                disposalFailure = ex;
            }
            finally
            {
                try
                {
                    // When the stack no longer matches this scope, the flag makes
                    // DisposeOwnedTransaction skip Commit and Abort, though the transaction is
                    // still disposed.
                    var transactionFailure = DisposeOwnedTransaction(stackClosedUnderScope);
                    disposalFailure ??= transactionFailure;
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    disposalFailure ??= ex;
                }
                finally
                {
                    try
                    {
                        DisposeDocumentLock();
                    }
                    catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                    {
                        disposalFailure ??= ex;
                    }
                }
            }

            // Every failure, including a stack closed underneath this scope, surfaces as
            // InvalidOperationException only after the lock has been released.
            if (disposalFailure is not null)
            {
                RecordFault(stackClosedUnderScope ? "dispose-stack-closed" : "dispose", disposalFailure);
                throw new InvalidOperationException(
                    $"CAD transaction scope failed for {_ownerOperation}.",
                    disposalFailure);
            }
        }

        private Exception? TryUnwindNestedTransactions(out bool stackClosedUnderScope)
        {
            stackClosedUnderScope = false;

            if (_transactionManager is null || _transactionManager.IsDisposed)
            {
                return null;
            }

            // Example: created with _startDepth 1, the owned transaction makes depth 2; at
            // teardown depth 4 means two nested leaks to abort, depth 2 means none, and depth 1 or
            // less means the owned transaction is already gone.
            var currentDepth = _transactionManager.NumberOfActiveTransactions;
            if (currentDepth <= _startDepth)
            {
                stackClosedUnderScope = true;
                return new InvalidOperationException(
                    $"The CAD transaction stack was closed underneath this scope (depth {currentDepth} at teardown, {_startDepth} at creation); its writes cannot be trusted.");
            }

            // The minus one leaves the owned transaction itself on the stack; Math.Max keeps the
            // count from going negative.
            var leaks = Math.Max(0, currentDepth - _startDepth - 1);
            for (var index = 0; index < leaks; index++)
            {
                if (_transactionManager.IsDisposed)
                {
                    return null;
                }

                // Reaching the owned transaction or an empty stack ends the loop early, even if
                // fewer leaks were removed than counted.
                var top = _transactionManager.TopTransaction;
                if (top is null || top == _transaction)
                {
                    break;
                }

                Exception? nestedFailure = null;
                try
                {
                    if (top.IsDisposed)
                    {
                        break;
                    }

                    // Each leaked transaction is aborted, not committed, and disposed in finally
                    // even if Abort throws; a disposal failure stops unwinding and is returned.
                    top.Abort();
                }
                finally
                {
                    nestedFailure = TransactionDisposal.SafeDispose(top);
                }

                if (nestedFailure is not null)
                {
                    return new InvalidOperationException(
                        "Failed to dispose a nested CAD transaction.",
                        nestedFailure);
                }
            }

            if (_transactionManager.IsDisposed)
            {
                return null;
            }

            // After unwinding, the owned transaction must be on top; otherwise transactions were
            // closed out of order and the flag makes Dispose skip closing it.
            if (_transactionManager.TopTransaction != _transaction)
            {
                stackClosedUnderScope = true;
                return new InvalidOperationException("CAD transactions were not closed in reverse creation order.");
            }

            return null;
        }

        private Exception? DisposeOwnedTransaction(bool stackClosedUnderScope)
        {
            var transaction = _transaction;
            if (transaction is null)
            {
                return null;
            }

            Exception? closeOrCommitFailure = null;
            Exception? transactionDisposalFailure = null;

            try
            {
                // Already disposed elsewhere, so there is nothing to close and only the reference
                // is cleared.
                if (transaction.IsDisposed)
                {
                    _transaction = null;
                    return null;
                }

                // Read-only scopes always abort; a write scope commits only when Complete was
                // called and Abort was not, and aborts otherwise, including when Complete was
                // never called.
                if (!stackClosedUnderScope)
                {
                    if (_readOnly)
                    {
                        transaction.Abort();
                    }
                    else if (_completeRequested && !_abortRequested)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Abort();
                    }
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // If Commit or Abort throws, a best-effort abort follows, and this failure is
                // reported ahead of any disposal failure.
                closeOrCommitFailure = ex;
                TryAbort(transaction);
            }
            finally
            {
                // Disposal always runs and the field is cleared, so a later call finds nothing to
                // close.
                transactionDisposalFailure = TransactionDisposal.SafeDispose(transaction);
                _transaction = null;
            }

            if (closeOrCommitFailure is not null)
            {
                return closeOrCommitFailure;
            }

            if (transactionDisposalFailure is not null)
            {
                return new InvalidOperationException(
                    "Failed to dispose the owned CAD transaction.",
                    transactionDisposalFailure);
            }

            return null;
        }

        private static void TryAbort(Transaction? transaction)
        {
            if (transaction is null)
            {
                return;
            }

            try
            {
                // Failures of this last-resort abort are swallowed so they cannot replace the
                // failure already being reported; critical exceptions still propagate.
                if (!transaction.IsDisposed)
                {
                    transaction.Abort();
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
            }
        }

        private void DisposeDocumentLock()
        {
            if (_documentLock is null)
            {
                return;
            }

            _documentLock.Dispose();
            _documentLock = null;
        }

        /// <summary>
        /// Returns an empty string when there is no usable active document or reading it throws, so
        /// building the breadcrumb does not fail here.
        /// </summary>
        private static string ReadCommandInProgress()
        {
            try
            {
                var document = CadApplication.DocumentManager.MdiActiveDocument;
                return document is null || document.IsDisposed
                    ? string.Empty
                    : document.CommandInProgress ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void RecordFault(string phase, Exception exception)
        {
            var currentDepth = -1;
            var topMatches = false;
            // Off the creating thread the transaction manager is not touched, and the breadcrumb
            // reports depth -1 and topMatches false.
            if (Environment.CurrentManagedThreadId == _creatingThreadId)
            {
                try
                {
                    if (_transactionManager is not null && !_transactionManager.IsDisposed)
                    {
                        currentDepth = _transactionManager.NumberOfActiveTransactions;
                        topMatches = _transactionManager.TopTransaction == _transaction;
                    }
                }
                catch
                {
                    // Diagnostics must never create another AutoCAD fault.
                }
            }

            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "cad-transaction-scope-fault",
                new Dictionary<string, object?>
                {
                    { "owner", _ownerOperation },
                    { "phase", phase },
                    { "creatingThreadId", _creatingThreadId },
                    { "currentThreadId", Environment.CurrentManagedThreadId },
                    { "startDepth", _startDepth },
                    { "currentDepth", currentDepth },
                    { "topMatches", topMatches },
                    { "completeRequested", _completeRequested },
                    { "abortRequested", _abortRequested },
                    { "readOnly", _readOnly },
                    { "commandInProgress", ReadCommandInProgress() },
                    { "exceptionType", exception.GetType().FullName },
                    { "hresult", exception.HResult },
                    { "message", exception.Message }
                },
                _documentName);
        }
    }

    internal static class TransactionDisposal
    {
        /// <summary>
        /// Returns null for a null, already disposed or successfully disposed transaction and
        /// returns the exception otherwise; critical exceptions and CannotUnloadAppDomainException
        /// still propagate.
        /// </summary>
        public static Exception? SafeDispose(Transaction? transaction)
        {
            if (transaction is null)
            {
                return null;
            }

            try
            {
                if (transaction.IsDisposed)
                {
                    return null;
                }

                transaction.Dispose();
                return null;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex) && !(ex is System.CannotUnloadAppDomainException))
            {
                // Suppressing finalization stops the finalizer from running on a transaction whose
                // disposal already failed; the exception goes back to the caller to wrap.
                GC.SuppressFinalize(transaction);
                return ex;
            }
        }
    }
}
