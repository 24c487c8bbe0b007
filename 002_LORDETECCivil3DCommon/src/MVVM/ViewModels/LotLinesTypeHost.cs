/*
 * Exposes a fixed JSON payload and a project-ID save operation through a COM-visible object. The
 * constructor fixes the payload and an optional save delegate. PersistProjectId checks its inputs,
 * normalizes the UUID and starts the delegate. It reports the outcome later by raising
 * ProjectIdPersistenceCompleted with the caller's operation ID and an error text that is empty on
 * success.
 */
namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    using System;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using Loggers;
    using Microsoft.Web.WebView2.Wpf;

    [ComVisible(true)]
    public sealed class LotLinesTypeHost
    {
        private readonly string _payloadJson;
        private readonly Func<string, Task> _persistProjectId;

        public LotLinesTypeHost(string payloadJson, Func<string, Task> persistProjectId = null)
        {
            // A null payload becomes an empty string, so GetPayload never returns null.
            _payloadJson = payloadJson ?? string.Empty;
            // A null delegate is allowed, but then PersistProjectId throws
            // InvalidOperationException.
            _persistProjectId = persistProjectId;
        }

        /// <summary>
        /// Raised once for each PersistProjectId call that passes validation; the second argument
        /// is empty on success and may arrive on a thread-pool thread.
        /// </summary>
        public event Action<string, string> ProjectIdPersistenceCompleted;

        public string GetPayload()
        {
            return _payloadJson;
        }

        public void PersistProjectId(string operationId, string projectId)
        {
            if (_persistProjectId == null)
            {
                throw new InvalidOperationException("This host does not support project persistence.");
            }

            if (string.IsNullOrWhiteSpace(operationId))
            {
                throw new ArgumentException("An operation ID is required.", nameof(operationId));
            }

            if (!Guid.TryParse(projectId, out var parsedProjectId))
            {
                throw new ArgumentException("A valid project UUID is required.", nameof(projectId));
            }

            // The "D" format gives lowercase hyphenated text, e.g.
            // "6F9619FF8B86D011B42D00C04FC964FF" becomes "6f9619ff-8b86-d011-b42d-00c04fc964ff".
            var normalizedProjectId = parsedProjectId.ToString("D");
            Task completion;
            try
            {
                // A null task counts as already completed, so success is still reported.
                completion = _persistProjectId(normalizedProjectId) ?? Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // A synchronous throw from the delegate is reported through the event instead of
                // propagating.
                NotifyProjectIdPersistenceCompleted(operationId, ex.Message);
                return;
            }

            completion.ContinueWith(
                completedTask =>
                {
                    string error = null;
                    if (completedTask.IsCanceled)
                    {
                        error = "Project ID persistence was canceled.";
                    }
                    else if (completedTask.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException to reach the original
                        // error message.
                        error = completedTask.Exception?.GetBaseException().Message
                            ?? "Project ID persistence failed.";
                    }

                    NotifyProjectIdPersistenceCompleted(operationId, error);
                },
                TaskScheduler.Default);
        }

        private void NotifyProjectIdPersistenceCompleted(string operationId, string errorMessage)
        {
            ProjectIdPersistenceCompleted?.Invoke(operationId, errorMessage ?? string.Empty);
        }
    }
}
