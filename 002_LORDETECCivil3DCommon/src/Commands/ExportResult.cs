/*
 * Describes how an export ended and what its verification found. ExportResult is built only
 * through four factory methods, one per status, which set the error fields and stage and derive a
 * lower-case outcome string from the status. When no verification is supplied, one is created that
 * repeats that outcome and error. ExportTerminalGuard lets exactly one caller, across threads,
 * claim the finish of an export.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class ExportResult
    {
        public ExportStatus Status { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }
        public string ErrorStage { get; }
        public Exception Exception { get; }
        public string Outcome { get; }
        public CadExportVerification Verification { get; }

        private ExportResult(ExportStatus status, string code, string message, string stage, Exception exception, CadExportVerification verification)
        {
            Status       = status;
            ErrorCode    = code;
            ErrorMessage = message;
            ErrorStage   = stage;
            Exception    = exception;
            // Outcome is computed from the status rather than passed in, so the two always agree.
            Outcome      = ToOutcome(status);
            // The fallback verification copies the outcome, code and message and has an empty
            // category list, so Verification is never null.
            Verification = verification ?? new CadExportVerification(Outcome, code, message);
        }

        /// <summary>
        /// A success carries a null error code, message, stage and exception.
        /// </summary>
        public static ExportResult Succeeded(CadExportVerification verification)
            => new ExportResult(ExportStatus.Succeeded, null, null, null, null, verification);

        /// <summary>
        /// A validation failure always reports the stage "validation".
        /// </summary>
        public static ExportResult ValidationFailed(string code, string message, CadExportVerification verification = null)
            => new ExportResult(ExportStatus.ValidationFailed, code, message, "validation", null, verification);

        public static ExportResult Failed(string code, string message, string stage, Exception exception = null, CadExportVerification verification = null)
            => new ExportResult(ExportStatus.Failed, code, message, stage, exception, verification);

        /// <summary>
        /// Cancellation uses a fixed code and message and builds the fallback verification. A null,
        /// empty or whitespace stage is recorded as "unknown", so Cancelled("  ") yields ErrorStage
        /// "unknown".
        /// </summary>
        public static ExportResult Cancelled(string stage)
            => new ExportResult(ExportStatus.Cancelled, "export_cancelled", "Export cancelled by the user.", string.IsNullOrWhiteSpace(stage) ? "unknown" : stage, null, null);

        private static string ToOutcome(ExportStatus status)
        {
            switch (status)
            {
                case ExportStatus.Succeeded:
                    return "succeeded";
                case ExportStatus.ValidationFailed:
                    return "validation_failed";
                case ExportStatus.Cancelled:
                    return "cancelled";
                // Failed, and any status value not listed here, maps to "failed".
                default:
                    return "failed";
            }
        }
    }

    public sealed class CadExportVerification
    {
        public string Outcome { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }
        public IReadOnlyList<CadExportCategory> Categories { get; }

        public CadExportVerification(string outcome, string errorCode, string errorMessage, IReadOnlyList<CadExportCategory> categories = null)
        {
            Outcome      = outcome;
            ErrorCode    = errorCode;
            ErrorMessage = errorMessage;
            // A null category list becomes an empty one, so Categories can always be iterated.
            Categories   = categories ?? new List<CadExportCategory>();
        }
    }

    public sealed class CadExportCategory
    {
        public string Name { get; }
        public bool Applicable { get; }
        public int Expected { get; }
        public int Actual { get; }
        public IReadOnlyList<string> ValidHandles { get; }
        public IReadOnlyList<string> Missing { get; }
        public bool RequiresHandleEvidence { get; }

        public CadExportCategory(string name, bool applicable, int expected, int actual, IReadOnlyList<string> validHandles, IReadOnlyList<string> missing, bool requiresHandleEvidence = true)
        {
            Name                  = name;
            Applicable            = applicable;
            Expected              = expected;
            Actual                = actual;
            // Null handle lists become empty lists, so ValidHandles and Missing are never null.
            ValidHandles          = validHandles ?? new List<string>();
            Missing               = missing ?? new List<string>();
            RequiresHandleEvidence = requiresHandleEvidence;
        }
    }

    internal sealed class ExportTerminalGuard
    {
        /// <summary>
        /// The flag is 0 until the first TryComplete call and 1 from then on.
        /// </summary>
        private int _completed;

        /// <summary>
        /// Interlocked.Exchange stores 1 and returns the previous value atomically. Only the first
        /// caller, even among racing threads, sees 0 and gets true; every later call gets false.
        /// </summary>
        internal bool TryComplete()
            => Interlocked.Exchange(ref _completed, 1) == 0;
    }
}
