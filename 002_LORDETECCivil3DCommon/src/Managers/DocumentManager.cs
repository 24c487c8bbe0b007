using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Threading;
using Autodesk.AutoCAD.EditorInput;
using CoreAppAutoCAD = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using acaErr = Autodesk.AutoCAD.Runtime.Exception;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Loggers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Managers;

public class DocumentManager
{
    /// <summary>
    /// A close or shutdown gate counts as active for 5 seconds after it was entered; older
    /// timestamps are treated as stale.
    /// </summary>
    private const long DocumentCloseGateTimeoutTicks = 5 * TimeSpan.TicksPerSecond;
    private static int _applicationShutdownInProgress;
    private static long _documentCloseStartedUtcTicks;
    public const double VerySmallNodeIssueLengthToFlag = 0.001;

    /// <summary>
    /// True while shutdown is flagged, or while a close started less than 5 seconds ago. A stale
    /// close timestamp is cleared here, and the compare-exchange leaves a newer close that raced in
    /// untouched.
    /// </summary>
    internal static bool IsDocumentCloseOrShutdownInProgress
    {
        get
        {
            if (Volatile.Read(ref _applicationShutdownInProgress) > 0)
                return true;

            var closeStartedUtcTicks = Volatile.Read(ref _documentCloseStartedUtcTicks);
            if (closeStartedUtcTicks <= 0)
                return false;

            if (DateTime.UtcNow.Ticks - closeStartedUtcTicks < DocumentCloseGateTimeoutTicks)
                return true;

            // Only resets if no new close was entered since the read, so a fresh gate is never
            // erased by an expired one.
            Interlocked.CompareExchange(ref _documentCloseStartedUtcTicks, 0, closeStartedUtcTicks);
            return false;
        }
    }

    /// <summary>
    /// Stores the current UTC ticks; zero means no close is in progress.
    /// </summary>
    internal static void EnterDocumentCloseOrShutdown()
        => Interlocked.Exchange(ref _documentCloseStartedUtcTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// The shutdown flag is never cleared, so every later check reports close or shutdown in
    /// progress.
    /// </summary>
    internal static void EnterApplicationShutdown()
    {
        Interlocked.Exchange(ref _applicationShutdownInProgress, 1);
        Interlocked.Exchange(ref _documentCloseStartedUtcTicks, DateTime.UtcNow.Ticks);
    }

    internal static void ExitDocumentCloseOrShutdown()
    {
        // Once shutdown has started, leaving a document close must not reopen the gate.
        if (Volatile.Read(ref _applicationShutdownInProgress) > 0)
            return;

        Interlocked.Exchange(ref _documentCloseStartedUtcTicks, 0);
    }

    public static List<string> appNames = new List<string>() { ProcessType.Splits.ToString(), ProcessType.Extensions.ToString(), ProcessType.FeatureLines.ToString(), ProcessType.Site.ToString(), ProcessType.PiPoints.ToString(), ProcessType.Elevations.ToString(), ProcessType.Nodes.ToString() };

    // Expose the ActiveDocument as a public property if you need it
    public static Document ActiveDocument => CoreAppAutoCAD.DocumentManager.MdiActiveDocument;
    public static Database DocumentDatabase => ActiveDocument?.Database;
    public static Editor DocumentEditor => ActiveDocument?.Editor;

    public static Autodesk.AutoCAD.GraphicsInterface.TransientManager TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;

    /// <summary>
    /// Writes a message to the AutoCAD command line
    /// </summary>
    /// <param name="message">Message to display</param>
    public static void WriteMessageToCommandLine(string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        try
        {
            GradingFeatureLinesLogger.Debug(message);
        }
        catch { }
    }

    public static double GlobalEqualPointTolerance => Autodesk.AutoCAD.Geometry.Tolerance.Global.EqualPoint;
    public static double CurveProjectionEqualPointTolerance => EndpointMatchTolerance;
    public static double HangResolvedTolerance => GlobalEqualPointTolerance;
    /// <summary>
    /// Never smaller than 1e-6, even if the global AutoCAD tolerance is set tighter; for example a
    /// global value of 1e-10 gives 1e-6.
    /// </summary>
    public static double EndpointMatchTolerance => Math.Max(GlobalEqualPointTolerance, 1e-6);

    public static double ClosedRingEqualPointTolerance = 0.1; // Signals how far off a closed loop start/end can be AND still be considered "closed" 
    public static double MaxIssueLengthToFlag = 1.5;          // Length of an issue that can be flagged
    public static double MaxOverlapTolerance = 1.0;
    [Obsolete("CFBAutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
    public static bool CFBAutoTrimOverhangingLotlines = false;
    /// <summary>
    /// The setter discards the value, so this always reads the current global equal-point
    /// tolerance.
    /// </summary>
    public static double MinIssueLengthToFlag { get => GlobalEqualPointTolerance; set { /* no-op: fixed at GlobalEqualPointTolerance */ } }

    public static bool EnableDebugLogging { get => _enableDebugLogging; set => _enableDebugLogging = value; }  // Performance: toggle debug logging
    private static bool _enableDebugLogging = false;  // Default: disabled for performance

    public static string BundleFolder = "Autodesk/ApplicationPlugins/AutograderTools.bundle/Contents/";
    public static string UserDataFolderName = "UserData"; // Someday we might want to put the different applications into different folders
    public static double ErrorOffset = 10;



    // Constructor
    public DocumentManager(Document _doc)
    {   
        // Try to adding the RegisteredAppName to the _database that you document... claims to be needed for adding & editing commands
        ResultBufferHelpers.CheckRegisteredApp();

        // Initialize the TransientManager
        DocumentManager.TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
    }

    /// <summary>
    /// Reads lightweight AutoCAD/Civil state for crash breadcrumbs without acquiring document locks.
    /// </summary>
    /// <remarks>
    /// Crash diagnostics must not turn into a second AutoCAD command path. Every member used here is expected
    /// to be a cheap state probe; any inaccessible document/database is treated as "skip this breadcrumb".
    /// </remarks>
    internal static bool TryCaptureUndoDiagnosticState(Document document, out CadUndoDiagnosticState state)
    {
        // Every early return leaves state null, so callers must check the return value before
        // reading it.
        state = null;
        // During close or shutdown the native objects may already be freed, so nothing is probed
        // at all.
        if (IsDocumentCloseOrShutdownInProgress)
            return false;

        try
        {
            // The checks run in order document, database, transaction manager, and each one stops
            // before touching a disposed parent.
            if (document == null || document.IsDisposed)
                return false;

            var database = document.Database;
            if (database == null || database.IsDisposed)
                return false;

            // A db is disposed when the underlying native AutoCAD Database object has been deallocated/freed from memory.
            // Therefore any member that writes to, or reads from, the native AutoCAD database object erroniously fires - 
            // error is an access violation error (exit code 0xc0000005) - which cannot be caught in managed code.
            var transactionManager = database.TransactionManager;
            if (transactionManager == null || transactionManager.IsDisposed)
                return false;

            var activeTransactionCount = transactionManager.NumberOfActiveTransactions;
            var openedObjectCount = transactionManager.NumberOfOpenedObjects;
            var topTransaction = transactionManager.TopTransaction;
            var topTransactionDisposed = topTransaction != null && topTransaction.IsDisposed;
            // Null names become empty strings so breadcrumb details and command matching never see
            // null.
            var commandInProgress = document.CommandInProgress ?? string.Empty;
            var undoRecording = database.UndoRecording;
            var documentName = document.Name ?? string.Empty;

            state = new CadUndoDiagnosticState
            {
                CommandInProgress = commandInProgress,
                UndoRecording = undoRecording,
                ActiveTransactionCount = activeTransactionCount,
                OpenedObjectCount = openedObjectCount,
                HasTopTransaction = topTransaction != null,
                TopTransactionDisposed = topTransactionDisposed,
                DocumentName = documentName
            };
            return true;
        }
        catch
        {
            state = null;
            return false;
        }
    }

    internal static bool TryCaptureActiveUndoDiagnosticState(out CadUndoDiagnosticState state)
    {
        state = null;
        // Repeats the gate check so ActiveDocument is not read during close or shutdown.
        if (IsDocumentCloseOrShutdownInProgress)
            return false;

        try
        {
            return TryCaptureUndoDiagnosticState(ActiveDocument, out state);
        }
        catch
        {
            // Diagnostics must never alter command behavior or turn a non-fatal CAD state race into a crash.
            return false;
        }
    }

    internal static void QueueGraphicsFlush()
    {
        QueueGraphicsFlushCore(allowWhileUndoRecording: false);
    }

    internal static void QueueForGraphicsFlushAllowWhileUndoRecording()
    {
        QueueGraphicsFlushCore(allowWhileUndoRecording: true);
    }

    /// <summary>
    /// A flush is only queued inside a live top transaction that has opened objects. Unless
    /// allowWhileUndoRecording is set, it is also skipped while undo recording is on.
    /// </summary>
    private static void QueueGraphicsFlushCore(bool allowWhileUndoRecording)
    {
        var document = ActiveDocument;
        if (!TryCaptureUndoDiagnosticState(document, out var state) ||
            state.ActiveTransactionCount == 0 ||
            state.OpenedObjectCount == 0 ||
            !state.HasTopTransaction ||
            state.TopTransactionDisposed ||
            (!allowWhileUndoRecording && state.UndoRecording))
        {
            return;
        }

        var isUndoOrRedo = IsUndoOrRedoCommand(state.CommandInProgress);
        // Failures are only recorded as breadcrumbs when an undo or redo command is running;
        // otherwise they are swallowed silently.
        var recordRecoverableFailure = isUndoOrRedo;
        if (isUndoOrRedo)
        {
            SafeRecordUndoBreadcrumb(
                eventName: "graphics-flush-while-undo-start",
                details: new Dictionary<string, object>
                {
                    ["commandInProgress"] = state.CommandInProgress,
                    ["undoRecording"] = state.UndoRecording,
                    ["activeTransactionCount"] = state.ActiveTransactionCount,
                    ["openedObjectCount"] = state.OpenedObjectCount,
                    ["hasTopTransaction"] = state.HasTopTransaction,
                    ["topTransactionDisposed"] = state.TopTransactionDisposed
                },
                documentName: state.DocumentName);
        }

        // The disposed checks are repeated because the document can change state between the probe
        // and the flush.
        try
        {
            if (document == null || document.IsDisposed)
                return;

            var database = document.Database;
            if (database == null || database.IsDisposed)
                return;

            var transactionManager = database.TransactionManager;
            if (transactionManager == null || transactionManager.IsDisposed)
                return;

            transactionManager.QueueForGraphicsFlush();
            if (isUndoOrRedo)
            {
                SafeRecordUndoBreadcrumb(
                    eventName: "graphics-flush-while-undo-complete",
                    details: new Dictionary<string, object>
                    {
                        ["commandInProgress"] = state.CommandInProgress,
                        ["undoRecording"] = state.UndoRecording
                    },
                    documentName: state.DocumentName);
            }
        }
        catch (ObjectDisposedException ex)
        {
            RecordUndoGraphicsFlushFailure(state, recordRecoverableFailure, ex);
        }
        catch (InvalidOperationException ex)
        {
            RecordUndoGraphicsFlushFailure(state, recordRecoverableFailure, ex);
        }
        catch (acaErr ex)
        {
            RecordUndoGraphicsFlushFailure(state, recordRecoverableFailure, ex);
        }
        catch (Exception ex) when (!LORDETEC.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
        {
            RecordUndoGraphicsFlushFailure(state, recordRecoverableFailure, ex);
        }
    }

    private static void RecordUndoGraphicsFlushFailure(
        CadUndoDiagnosticState state,
        bool shouldRecordFailure,
        Exception exception)
    {
        if (!shouldRecordFailure)
            return;

        SafeRecordUndoBreadcrumb(
            eventName: "graphics-flush-while-undo-failed",
            details: new Dictionary<string, object>
            {
                ["commandInProgress"] = state.CommandInProgress,
                ["undoRecording"] = state.UndoRecording,
                ["exceptionType"] = exception?.GetType().FullName ?? string.Empty,
                ["exceptionMessage"] = exception?.Message ?? string.Empty
            },
            documentName: state.DocumentName);
    }

    /// <summary>
    /// Breadcrumb recording failures are swallowed so diagnostics cannot break a graphics flush.
    /// </summary>
    private static void SafeRecordUndoBreadcrumb(string eventName, IDictionary<string, object> details, string documentName)
    {
        try
        {
            Civil3dE2EEventSink.RecordCrashBreadcrumb(eventName, details, documentName);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Leading dots and underscores are stripped, so for example "._UNDO" and "_u" both match.
    /// </summary>
    internal static bool IsUndoOrRedoCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return false;

        var normalized = command.Trim().TrimStart('.', '_');
        return string.Equals(normalized, "UNDO", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "U", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "REDO", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "MREDO", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Public service method that forces a graphics update / screen redraw for the current database.
    /// This is used by the Head-Up Display to forcefully process invisible transient entities in the background.
    /// </summary>
    internal static void FlushGraphics()
    {
        var document = ActiveDocument;
        if (!TryCaptureUndoDiagnosticState(document, out _))
        {
            return;
        }

        try
        {
            if (document == null || document.IsDisposed)
                return;

            var database = document.Database;
            if (database == null || database.IsDisposed)
                return;

            // This uses the document's transaction manager, while the queued flush path uses the
            // database's.
            var transactionManager = document.TransactionManager;
            if (transactionManager == null)
                return;

            transactionManager.FlushGraphics();
        }
        catch (ObjectDisposedException)
        {
            // CAD document/database is being disposed, e.g. during drawing reboot.
        }
        catch (InvalidOperationException)
        {
            // CAD is transitioning document context.
        }
        catch (acaErr)
        {
            // CAD runtime state changed before the graphics flush completed.
        }
    }

}
