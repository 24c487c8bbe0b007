using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// One cancellation token shared by the plug-in's deferred UI work, so its waits and dispatches
    /// end together.
    /// </summary>
    public static class TaskCancellationHelper
    {
        private static readonly CancellationTokenSource Source = new CancellationTokenSource();

        public static CancellationToken GetCancellationToken() => Source.Token;

        /// <summary>
        /// Waits for the delay; throws TaskCanceledException when the shared token is cancelled.
        /// </summary>
        public static Task DelayAsync(TimeSpan delay) => Task.Delay(delay, Source.Token);
    }
}
