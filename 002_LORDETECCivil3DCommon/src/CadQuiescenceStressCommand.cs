/*
 * Runs a test-only stress sequence against the active document's CAD work gate, and only when
 * CFB_E2E_CAD_QUIESCENCE_STRESS is exactly "1". Run first captures an undo baseline and the
 * document session. It then queues work that requires quiescence while holding a read-only
 * transaction for 10.5 seconds, and records whether that work finished. Inside a second read-only
 * transaction it queues focus, clear-highlight, a 500-request burst and a gate request;
 * continuations on the thread pool record their outcomes after the command returns. Afterwards it
 * runs either the finalizer stress or the graph-approval stress, depending on two further
 * variables. Each Details snapshot draws a number from the shared static _eventSequence counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// E2E-only stress command for proving CAD work yields while WTD quiescence is open.
    /// The endpoint is inert unless CFB_E2E_CAD_QUIESCENCE_STRESS=1.
    /// </summary>
    public sealed class CadQuiescenceStressCommand
    {
        /// <summary>
        /// The registered command name and the enabling environment variable use the same string.
        /// </summary>
        internal const string CommandName = "CFB_E2E_CAD_QUIESCENCE_STRESS";
        private const string EnabledEnvironmentVariable = "CFB_E2E_CAD_QUIESCENCE_STRESS";
        private const string UndoStressEnvironmentVariable = "CFB_E2E_CAD_UNDO_STRESS";
        private const string ReviewZoomStressEnvironmentVariable = "CFB_E2E_CAD_REVIEW_ZOOM_STRESS";
        /// <summary>
        /// Static, so the counter keeps rising across runs; Interlocked.Increment in Details gives
        /// each snapshot a unique number even when continuations call it from pool threads.
        /// </summary>
        private static int _eventSequence;

        [CommandMethod(CommandName)]
        public void Execute()
        {
            // Run is internal and static, so it can also be called directly with any document;
            // this entry point always passes the active one.
            Run(Application.DocumentManager.MdiActiveDocument);
        }

        internal static void Run(Document document)
        {
            // Only the exact string "1" enables the command; unset, "true" or " 1" make it return
            // silently without recording any event.
            if (!string.Equals(Environment.GetEnvironmentVariable(EnabledEnvironmentVariable), "1", StringComparison.Ordinal))
            {
                return;
            }

            // Declared outside the try so the catch can tag the breadcrumb; it stays empty if the
            // failure happens before the baseline is read.
            var documentName = string.Empty;
            try
            {
                // If the baseline cannot be captured, the command returns before recording
                // anything.
                if (!DocumentManager.TryCaptureUndoDiagnosticState(document, out var baseline))
                {
                    return;
                }

                documentName = baseline.DocumentName ?? string.Empty;
                var database = document.Database;
                // Without a session nothing can be queued, so a null session ends the run
                // silently.
                var session = CadCommandGate.GetSession(document);
                if (session is null)
                {
                    return;
                }

                Task<CadWorkOutcome> deadlineTask;
                // The work is queued while this transaction is open, and Thread.Sleep blocks the
                // calling thread for 10500 ms before the using block disposes the transaction.
                using (TransactionContext.StartReadOnlyTransaction(document, "CFB_E2E_CAD_QUIESCENCE_STRESS.Deadline"))
                {
                    deadlineTask = CadCommandGate.EnqueueAsync(
                        session,
                        $"e2e-deadline:{session.Id}",
                        readyDocument => Civil3dE2EEventSink.Record("cad-quiescence-stress-deadline-executed", readyDocument),
                        CancellationToken.None,
                        CadWorkPolicy.RequireQuiescence);
                    Thread.Sleep(10500);
                }
                // Runs after the transaction is disposed. The outcome is read only when the task
                // has completed, and is empty otherwise.
                Civil3dE2EEventSink.Record("cad-quiescence-stress-deadline-completed", document, new Dictionary<string, object>
                {
                    ["completed"] = deadlineTask.IsCompleted,
                    ["outcome"] = deadlineTask.IsCompleted ? deadlineTask.Result.ToString() : string.Empty
                });
                // Stays null when model space has no usable entity; focus and clear are then
                // skipped and the snapshots record an empty handle.
                string focusHandle = null;
                ObjectId firstEntity;
                using (var entityTransaction = TransactionContext.StartReadOnlyTransaction(document, "CFB_E2E_CAD_QUIESCENCE_STRESS"))
                {
                    // Everything queued below is enqueued while this second read-only transaction
                    // is still open.
                    firstEntity = FindFirstModelSpaceEntity(database, entityTransaction.Transaction);
                    if (!firstEntity.IsNull && firstEntity.IsValid)
                    {
                        focusHandle = firstEntity.Handle.ToString();
                    }
                    Civil3dE2EEventSink.Record("cad-quiescence-stress-start", document, Details(document, session, focusHandle));

                    if (!string.IsNullOrEmpty(focusHandle))
                    {
                        // Focus and clear-highlight target the same handle; WhenAll returns their
                        // outcomes in argument order, which RecordFocusClearCompletion reads as
                        // index 0 and index 1.
                        var focusTask = ZoomHelpers.FocusHandle(
                            session,
                            focusHandle,
                            false,
                            false,
                            true,
                            null,
                            null,
                            null,
                            false,
                            CadWorkPolicy.RequireQuiescence);
                        var clearTask = ZoomHelpers.ScheduleClearHighlight(session, focusHandle);
                        // The continuation is not awaited and runs on the thread pool, so the
                        // command returns before it fires.
                        Task.WhenAll(focusTask, clearTask).ContinueWith(completed =>
                        {
                            RecordFocusClearCompletion(completed, documentName);
                        }, TaskScheduler.Default);
                    }

                    var burstTasks = new List<Task<CadWorkOutcome>>();
                    // All 500 requests share one key string; only the per-request number in the
                    // recorded event tells them apart.
                    for (var requestNumber = 0; requestNumber < 500; requestNumber++)
                    {
                        // A C# for loop shares one variable across iterations, so without this
                        // copy every lambda would record the loop's final value.
                        var capturedRequestNumber = requestNumber;
                        burstTasks.Add(CadCommandGate.EnqueueAsync(
                            session,
                            $"e2e-focus-burst:{session.Id}",
                            readyDocument => Civil3dE2EEventSink.Record(
                                "cad-quiescence-stress-burst-executed",
                                readyDocument,
                                new Dictionary<string, object> { ["requestNumber"] = capturedRequestNumber }),
                            CancellationToken.None,
                            CadWorkPolicy.RequireQuiescence));
                    }

                    // Fires once every burst task has ended; RecordBurstCompletion tallies the
                    // Executed and Superseded outcomes.
                    Task.WhenAll(burstTasks).ContinueWith(completed =>
                    {
                        RecordBurstCompletion(completed, documentName);
                    }, TaskScheduler.Default);

                    // The snapshot is taken when the work runs and uses the document handed to the
                    // work, so it can be compared with the start and complete snapshots.
                    CadCommandGate.EnqueueAsync(
                        session,
                        $"e2e-quiescence:{session.Id}",
                        readyDocument => Civil3dE2EEventSink.Record(
                            "cad-quiescence-stress-gate-executed",
                            readyDocument,
                            Details(readyDocument, session, focusHandle)),
                        CancellationToken.None,
                        CadWorkPolicy.RequireQuiescence).ContinueWith(completed =>
                        {
                            // "executed" is true only when the task ran to completion with outcome
                            // Executed; "error" holds the innermost exception message when the
                            // task faulted, and is empty otherwise.
                            Civil3dE2EEventSink.Record(
                                "cad-quiescence-stress-gate-completed",
                                null,
                                new Dictionary<string, object>
                                {
                                    ["status"] = completed.Status.ToString(),
                                    ["executed"] = completed.Status == TaskStatus.RanToCompletion
                                        && completed.Result == CadWorkOutcome.Executed,
                                    ["outcome"] = completed.Status == TaskStatus.RanToCompletion ? completed.Result.ToString() : string.Empty,
                                    ["error"] = completed.Exception?.GetBaseException().Message ?? string.Empty
                                },
                                documentName);
                        }, TaskScheduler.Default);
                }
                // Recorded after the second transaction is disposed, while the queued tasks may
                // still be pending.
                Civil3dE2EEventSink.Record("cad-quiescence-stress-command-complete", document, Details(document, session, focusHandle));
                // If either the undo or the review-zoom variable is "1", only the finalizer stress
                // runs and the graph-approval part is skipped.
                if (IsGenericStressLaneEnabled())
                {
                    ExportManager.RunCadFinalizerStressIfEnabled(document);
                    Civil3dE2EEventSink.Record("cad-quiescence-stress-returning", null, null, documentName);
                    return;
                }

                // Graph-approval stress runs first, then a separate inspection at point (25, 25,
                // 0).
                RunGraphApprovalStress(session, documentName);
                GraphApprovalInspectionService.Inspect(new GraphInspectPayload
                {
                    DocumentSessionId = session.Id,
                    PreferPoint = true,
                    X = 25,
                    Y = 25,
                    Z = 0
                }).ContinueWith(completed =>
                {
                    // The outcome is the result text when the task ran to completion, and
                    // otherwise the status name, such as Faulted or Canceled.
                    Civil3dE2EEventSink.Record(
                        "normal-graph-inspection-completed",
                        null,
                        new Dictionary<string, object>
                        {
                            ["outcome"] = completed.Status == TaskStatus.RanToCompletion
                                ? completed.Result.ToString()
                                : completed.Status.ToString()
                        },
                        documentName);
                });
                // Recorded without waiting, so it may come before the inspection's completion
                // event.
                Civil3dE2EEventSink.Record("cad-quiescence-stress-returning", null, null, documentName);
            }
            catch (Exception ex)
            {
                // Type and message are saved as a breadcrumb; the bare throw then rethrows the
                // exception with its original stack.
                Civil3dE2EEventSink.RecordCrashBreadcrumb("cad-quiescence-stress-failed", new Dictionary<string, object>
                {
                    ["exceptionType"] = ex.GetType().FullName,
                    ["message"] = ex.Message
                }, documentName);
                throw;
            }
        }

        /// <summary>
        /// Either variable set to exactly "1" enables the finalizer lane.
        /// </summary>
        private static bool IsGenericStressLaneEnabled()
        {
            return string.Equals(Environment.GetEnvironmentVariable(UndoStressEnvironmentVariable), "1", StringComparison.Ordinal)
                || string.Equals(Environment.GetEnvironmentVariable(ReviewZoomStressEnvironmentVariable), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// A batch of gate requests is posted to the current dispatcher, then a forced approval
        /// request is made on this thread; completion events are attached afterwards to whatever
        /// tasks exist by then.
        /// </summary>
        private static void RunGraphApprovalStress(CadDocumentSession session, string documentName)
        {
            Task<CadWorkOutcome> ordinaryTask = null;
            Task<CadDispatchOutcome> commandTask = null;
            // BeginInvoke on the current thread's dispatcher only queues the action, which runs
            // when that thread next pumps its dispatcher queue. The two task variables are
            // therefore assigned only if that happens before the lines that read them.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                ordinaryTask = CadCommandGate.EnqueueAsync(
                    session,
                    $"e2e-graph-ordinary:{session.Id}",
                    readyDocument => Civil3dE2EEventSink.Record("graph-approval-ordinary-work-executed", readyDocument),
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence);
                // The trailing space in "_.REGEN " ends the command input; the callback records
                // when the dispatch happens.
                commandTask = CadCommandGate.DispatchAsync(
                    session,
                    "_.REGEN ",
                    "E2EGraphApprovalDispatch",
                    () => Civil3dE2EEventSink.Record("graph-approval-command-dispatched", null, null, documentName),
                    null,
                    CancellationToken.None,
                    false);
                GraphApprovalInspectionService.Inspect(new GraphInspectPayload
                {
                    DocumentSessionId = session.Id,
                    PreferPoint = true,
                    X = 0,
                    Y = 0,
                    Z = 0
                });
                // Unlike the other requests, this one uses the GraphApprovalInspection policy
                // rather than RequireQuiescence.
                CadCommandGate.EnqueueAsync(
                    session,
                    $"e2e-graph-second-modal:{session.Id}",
                    readyDocument => Civil3dE2EEventSink.Record("graph-approval-second-modal-work-executed", readyDocument),
                    CancellationToken.None,
                    CadWorkPolicy.GraphApprovalInspection);
            }));
            // This static call is made just before the approval request is created.
            GraphApprovalGate.ForceNextApprovalForE2E();
            var approval = new GraphApprovalGate().RequestApproval(new GraphVisualizationData
            {
                Stage = "E2E modal inspection",
                LineWorkType = "2D",
                DocumentSessionId = session.Id
            });
            // The approval result and the gate's IsActive flag are recorded once RequestApproval
            // returns.
            Civil3dE2EEventSink.Record("graph-approval-gate-completed", null, new Dictionary<string, object>
            {
                ["result"] = approval.ToString(),
                ["active"] = GraphApprovalGate.IsActive
            }, documentName);
            // If the posted action has not run by now, the task is still null and no completion
            // event is recorded for it.
            ordinaryTask?.ContinueWith(completed => Civil3dE2EEventSink.Record("graph-approval-ordinary-work-completed", null, new Dictionary<string, object>
            {
                ["outcome"] = completed.Status == TaskStatus.RanToCompletion ? completed.Result.ToString() : completed.Status.ToString()
            }, documentName));
            commandTask?.ContinueWith(completed => Civil3dE2EEventSink.Record("graph-approval-command-dispatch-completed", null, new Dictionary<string, object>
            {
                ["outcome"] = completed.Status == TaskStatus.RanToCompletion ? completed.Result.ToString() : completed.Status.ToString()
            }, documentName));
        }

        /// <summary>
        /// Both outcomes start empty, so a faulted or canceled WhenAll records only its status; the
        /// length checks guard against arrays shorter than two.
        /// </summary>
        private static void RecordFocusClearCompletion(Task<CadWorkOutcome[]> completed, string documentName)
        {
            var details = new Dictionary<string, object>
            {
                ["status"] = completed.Status.ToString(),
                ["focusOutcome"] = string.Empty,
                ["clearOutcome"] = string.Empty
            };

            if (completed.Status == TaskStatus.RanToCompletion)
            {
                details["focusOutcome"] = completed.Result.Length > 0 ? completed.Result[0].ToString() : string.Empty;
                details["clearOutcome"] = completed.Result.Length > 1 ? completed.Result[1].ToString() : string.Empty;
            }

            Civil3dE2EEventSink.Record(
                "cad-quiescence-stress-focus-clear-completed",
                null,
                details,
                documentName);
        }

        /// <summary>
        /// Counts start at 0 and are replaced only on success; results [Executed, Superseded,
        /// Executed] give 2 and 1, and any other outcome falls in neither count.
        /// </summary>
        private static void RecordBurstCompletion(Task<CadWorkOutcome[]> completed, string documentName)
        {
            var details = new Dictionary<string, object>
            {
                ["status"] = completed.Status.ToString(),
                ["executedCount"] = 0,
                ["supersededCount"] = 0
            };

            if (completed.Status == TaskStatus.RanToCompletion)
            {
                details["executedCount"] = completed.Result.Count(value => value == CadWorkOutcome.Executed);
                details["supersededCount"] = completed.Result.Count(value => value == CadWorkOutcome.Superseded);
            }

            Civil3dE2EEventSink.Record(
                "cad-quiescence-stress-burst-completed",
                null,
                details,
                documentName);
        }

        /// <summary>
        /// Returns the first valid, non-erased id in model space iteration order, or ObjectId.Null
        /// when there is none; the caller's transaction must still be open.
        /// </summary>
        private static ObjectId FindFirstModelSpaceEntity(Database database, Transaction transaction)
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (var objectId in modelSpace)
            {
                if (objectId.IsValid && !objectId.IsErased)
                {
                    return objectId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Undo state is captured again on every call. When capture fails, activeTransactions is
        /// -1, commandInProgress is empty and topTransactionNull is true, and a null session
        /// reports invalidated and disposed as true. Each call consumes one sequence number.
        /// </summary>
        private static Dictionary<string, object> Details(Document document, CadDocumentSession session, string handle)
        {
            var undoState = DocumentManager.TryCaptureUndoDiagnosticState(document, out var state);
            return new Dictionary<string, object>
            {
                ["activeTransactions"] = undoState ? state.ActiveTransactionCount : -1,
                ["commandInProgress"] = undoState ? state.CommandInProgress : string.Empty,
                ["cmdActive"] = ReadSystemVariableInt("CMDACTIVE"),
                ["cmdNames"] = ReadSystemVariableString("CMDNAMES"),
                ["isActiveDocument"] = ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document),
                ["closeInProgress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress,
                ["topTransactionNull"] = !undoState || !state.HasTopTransaction,
                ["gateReady"] = CadCommandGate.IsDocumentReadyForCadWork(session, CadWorkPolicy.RequireQuiescence),
                ["sessionDocumentReference"] = ReferenceEquals(session?.Document, document),
                ["sessionInvalidated"] = session?.IsInvalidated ?? true,
                ["sessionDocumentDisposed"] = session?.Document?.IsDisposed ?? true,
                ["handle"] = handle ?? string.Empty,
                ["documentSessionId"] = session?.Id ?? string.Empty,
                ["sequence"] = Interlocked.Increment(ref _eventSequence),
                ["applicationContext"] = Application.DocumentManager.IsApplicationContext,
                ["uiThreadAccess"] = ApplicationThreadExecutor.HasUiThreadAccess,
                ["hasSynchronizationContext"] = SynchronizationContext.Current is not null
            };
        }

        /// <summary>
        /// A null variable gives 0, and any failure to read or convert it gives -1.
        /// </summary>
        private static int ReadSystemVariableInt(string name)
        {
            try
            {
                return Convert.ToInt32(Application.GetSystemVariable(name) ?? 0);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A non-string value or a failure gives an empty string.
        /// </summary>
        private static string ReadSystemVariableString(string name)
        {
            try
            {
                return Application.GetSystemVariable(name) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
