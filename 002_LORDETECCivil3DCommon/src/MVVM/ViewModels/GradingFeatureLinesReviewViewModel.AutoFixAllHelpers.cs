/*
 * Supplies helpers for the review view model's auto-fix-all run and for its window-close path.
 * Overlap issues are resolved one at a time, each awaited before the next, with the same CAD
 * session, trace id, progress tracker and flag-cleanup list passed to every resolution. The
 * trim/extend chunk helpers look up each issue's command in a shared issue-to-command map, either
 * to build a request or to record a chunk_aborted result that carries the chunk's exception. On
 * window close, event, flag, rollover and label cleanup run first, and only then does the code
 * decide whether to dispose the instance, so disposal is always the last step.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Services.Autofix;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AcAppDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using AcAppDocM = Autodesk.AutoCAD.ApplicationServices.DocumentExtension;

// Alias to disambiguate Civil3D Document from AutoCAD Document
using CivilDocument = Autodesk.Civil.ApplicationServices.CivilDocument;
using AcBulkTrimExtendItemResult = LORDETEC.Civil3D.Common.Services.Autofix.BulkTrimExtendItemResult;
using AcTrimExtendBulkRequest = LORDETEC.Civil3D.Common.Services.Autofix.BulkTrimExtendRequest;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Fixes the overlap group of an auto-fix-all run; the caller runs it through the CAD gate
        /// of that run's session and marks the group as run.
        /// </summary>
        private async Task FixOverlapGroupAsync(
            List<GradingElementPreparationStatus> overlapIssues,
            CadDocumentSession autoFixAllSession,
            string traceSessionId,
            BulkAutofixProgressTracker tracker,
            List<(string IssueId, string FlagId)> flagCleanupTargets)
        {
            // Issues are awaited one after another in list order rather than in parallel; an empty
            // list does nothing.
            foreach (var issue in overlapIssues)
            {
                await ResolveOverlapForBulkAsync(
                    issue,
                    autoFixAllSession,
                    traceSessionId,
                    tracker,
                    flagCleanupTargets);
            }
        }

        private AcTrimExtendBulkRequest BuildChunkTrimExtendRequest(
            GradingElementPreparationStatus issue,
            Dictionary<GradingElementPreparationStatus, string> commandByIssue)
        {
            // The indexer throws KeyNotFoundException when the issue has no entry, so
            // commandByIssue must cover every issue handed in.
            return BuildBulkTrimExtendRequest(issue, commandByIssue[issue]);
        }

        private static AcBulkTrimExtendItemResult CreateChunkAbortedResult(
            GradingElementPreparationStatus issue,
            Dictionary<GradingElementPreparationStatus, string> commandByIssue,
            Exception chunkEx)
        {
            // Records a per-issue result for a chunk that failed as a whole: Reason and Exception
            // come from the chunk-level failure, not from this issue, and the same map lookup rule
            // applies.
            return new AcBulkTrimExtendItemResult
            {
                Issue = issue,
                Command = commandByIssue[issue],
                Outcome = "chunk_aborted",
                Reason = chunkEx.Message,
                Exception = chunkEx
            };
        }

        private int ClearFlagTargetsInline(List<(string, string)> targets)
        {
            // The try-call's bool return is ignored and only the out count is returned, so if 3 of
            // 5 targets are cleared the caller gets 3.
            _flagManager.TryClearFlagsInline(targets, out int cleared, null);
            return cleared;
        }

        private static bool IsInactiveId(HashSet<string> activeIdSet, string id)
        {
            // True when the id is absent; matching uses the set's own comparer, unlike the
            // case-insensitive list check below.
            return !activeIdSet.Contains(id);
        }

        private static bool IsNotSanitizedIssueId(List<string> sanitizedIssueIds, string id)
        {
            // A linear scan with ordinal ignore-case matching, so "AB" and "ab" count as the same
            // id and a case-only difference is treated as sanitized.
            return !sanitizedIssueIds.Contains(id, StringComparer.OrdinalIgnoreCase);
        }

        private void ReloadWebViewForRefresh(string operation)
        {
            try
            {
                // With no web view attached this does nothing; an exception from Reload is logged
                // together with the view's state and is not rethrown.
                _webView?.Reload();
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.RefreshUI", "Error refreshing UI on main thread", ex, new Dictionary<string, object>
                {
                    { "Operation", operation ?? "null" },
                    { "HasWebView", _webView != null },
                    { "HasCoreWebView2", _webView?.CoreWebView2 != null },
                    { "ViewModelDisposed", _disposed }
                });
            }
        }

        private void ExecuteWindowCloseCleanup(bool disposeIfWizard)
        {
            // These three calls sit outside the try block, so an exception from any of them
            // escapes and skips label clearing and disposal.
            CleanupLotLinesEvents();
            ClearManagedFlagsBeforeWindowClose();
            ReviewRolloverGuard.Restore();

            try
            {
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Setting cleanup flag and clearing labels", new Dictionary<string, object>());
                // Invalid-operation and I/O errors in this block are logged and swallowed, while
                // any other exception is logged and rethrown, which also skips disposal below.
                UnsubscribeFromEdgeEvents();
                _labelManager.ClearLabels();
                _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Successfully cleared labels on window close", new Dictionary<string, object>());
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Invalid operation while clearing labels on window close", ex, null);
            }
            catch (IOException ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "I/O error while clearing labels on window close", ex, null);
            }
            catch (Exception ex)
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Unexpected error clearing labels on window close", ex, null);
                throw;
            }

            // A review is disposed when its window closes. The wizard's review, which the static
            // slot shares with the wizard, only when the caller asks (disposeIfWizard); ReferenceEquals
            // makes sure only the instance actually held by the slot is released.
            var isWizardReview = ReferenceEquals(global::Commands.Production.GradingStateManager.Wizard2DReviewViewModel, this);
            // Example: a review the slot does not hold is disposed even when disposeIfWizard is
            // false; the wizard's review with disposeIfWizard false stays alive and keeps its
            // slot.
            if (disposeIfWizard || !isWizardReview)
            {
                try
                {
                    if (isWizardReview)
                    {
                        // The slot is cleared before Dispose runs, so it no longer points at this
                        // instance even if Dispose throws.
                        global::Commands.Production.GradingStateManager.Wizard2DReviewViewModel = null;
                        _logger.LogOperation("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Cleared Wizard2DReviewViewModel static ref on wizard close", null);
                    }
                    Dispose();
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Invalid operation disposing Wizard2DReviewViewModel on wizard close", ex, null);
                }
                catch (IOException ex)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "I/O error disposing Wizard2DReviewViewModel on wizard close", ex, null);
                }
                catch (Exception ex)
                {
                    // Unlike label clearing, every disposal error is logged without being
                    // rethrown, so the close path finishes.
                    _logger.LogError("GradingFeatureLinesReviewViewModel.RunWindowCloseCleanup", "Error disposing Wizard2DReviewViewModel on wizard close", ex, null);
                }
            }
        }
    }
}
