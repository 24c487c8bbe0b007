using System;
using System.Windows.Threading;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Lets pending UI work run by pumping the current dispatcher once,
    /// down to background priority.
    /// </summary>
    internal static class ProgressUiHelper
    {
        /// <summary>
        /// Pumps a nested frame until a Background-priority callback runs, so all queued work at
        /// higher priority, such as rendering and input, runs first.
        /// </summary>
        public static void YieldToUi()
        {
            try
            {
                // CurrentDispatcher creates a dispatcher for a thread that has none, so this is
                // not a test for the UI thread.
                Dispatcher? dispatcher = Dispatcher.CurrentDispatcher;
                if (dispatcher is null)
                {
                    return;
                }

                var frame = new DispatcherFrame();
                dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new DispatcherOperationCallback(static frameObject =>
                    {
                        ((DispatcherFrame)frameObject).Continue = false;
                        return null;
                    }), frame);
                // Blocks until the callback above sets Continue to false.
                Dispatcher.PushFrame(frame);
            }
            catch (ObjectDisposedException)
            {
                // The UI may already be gone; yielding is best-effort.
            }
            catch (InvalidOperationException)
            {
                // No dispatcher is available on this thread.
            }
        }
    }
}
