/*
 * Keeps autofix session results in two concurrent maps keyed by session id and prunes entries
 * older than ten minutes, defers completion callbacks to the WPF dispatcher at application-idle
 * priority, and runs review UI commands while relaying their outcome into a caller-supplied
 * completion source. Expiry is read only from the time map, so a result with no matching time
 * entry is never pruned.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Services.Autofix;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Dtos;
using LORDETEC.Civil3D.Helpers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    // Autofix session results by session id, with the UTC time each was stored; entries older
    // than the timeout are pruned together.
    private readonly ConcurrentDictionary<string, AutofixSessionResult> _autofixSessionResults = new ConcurrentDictionary<string, AutofixSessionResult>();
    private readonly ConcurrentDictionary<string, DateTime> _autofixSessionTimes = new ConcurrentDictionary<string, DateTime>();
    /// <summary>
    /// Static, so every view model instance uses the same ten-minute window.
    /// </summary>
    private static readonly TimeSpan autofixSessionTimeout = TimeSpan.FromMinutes(10);

    private void CleanupExpiredAutofixSessions()
    {
        try
        {
            // At 12:10 UTC the cutoff is 12:00; an entry stored at 11:59 is removed, one stored
            // exactly at 12:00 stays because the comparison is strict.
            var cutoffTime = DateTime.UtcNow - autofixSessionTimeout;
            // Collected into a list first, so the removal loop and the log both work from one
            // fixed set of ids.
            var expiredSessions = _autofixSessionTimes
                .Where(kvp => kvp.Value < cutoffTime)
                .Select(kvp => kvp.Key).ToList();

            foreach (var sessionId in expiredSessions)
            {
                _autofixSessionResults.TryRemove(sessionId, out _);
                _autofixSessionTimes.TryRemove(sessionId, out _);
            }

            // Nothing is logged when no session expired.
            if (expiredSessions.Count > 0)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupExpiredAutofixSessions",
                    "Cleaned up expired autofix sessions",
                    new Dictionary<string, object>
                    {
                        { "ExpiredSessionsCount", expiredSessions.Count },
                        { "RemainingSessionsCount", _autofixSessionResults.Count },
                        { "ExpiredSessionIds", expiredSessions }
                    });
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so cleanup never throws to its caller.
            _logger.LogError("SimplifiedGradingReviewViewModel.CleanupExpiredAutofixSessions",
                "Error cleaning up expired autofix sessions", ex);
        }
    }

    private void ScheduleApplicationIdleAutofixCompletion(string source, Action onComplete)
    {
        var dispatcher = WpfApplication.Current?.Dispatcher;
        // Without a WPF application the callback runs at once on the calling thread, and its
        // exceptions reach the caller instead of being logged.
        if (dispatcher == null)
        {
            onComplete();
            return;
        }

        // ApplicationIdle waits until the dispatcher has no higher-priority work queued, such as
        // input or rendering.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                onComplete();
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ScheduleApplicationIdleAutofixCompletion",
                    "Deferred autofix completion callback failed", ex,
                    new Dictionary<string, object> { { "Source", source ?? "unknown" } });
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Processes a command from the review UI and completes the given completion source.
    /// </summary>
    private async Task ProcessReviewInteractionCommandAsync(
        ReviewInteractionCommand command,
        System.Threading.Tasks.TaskCompletionSource<object?> completionSource)
    {
        try
        {
            // A blocked interaction still completes the source with null, so awaiters resume
            // without the command running.
            if (IsReviewInteractionBlocked)
            {
                completionSource.TrySetResult(null);
                return;
            }

            // Because of ConfigureAwait(false), the completion source may be set on a thread-pool
            // thread.
            await HandleReviewInteractionCommandAsync(command).ConfigureAwait(false);
            completionSource.TrySetResult(null);
        }
        catch (OperationCanceledException)
        {
            completionSource.TrySetCanceled();
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            // Critical exceptions fail the filter and propagate, leaving the completion source
            // unset.
            completionSource.TrySetException(ex);
        }
    }
}
