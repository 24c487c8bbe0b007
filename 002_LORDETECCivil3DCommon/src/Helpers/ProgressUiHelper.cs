/*
 * Lets code that is busy on a WPF UI thread briefly run that thread's pending dispatcher work, so
 * a progress display can repaint.
 */
using System;
using System.Windows.Threading;

namespace LORDETEC.Civil3D.Common.Helpers
{
    internal static class ProgressUiHelper
    {
        /// <summary>
        /// Pushes a nested DispatcherFrame until all currently pending operations
        /// have been processed, allowing the progress window to update.
        /// </summary>
        public static void YieldToUi()
        {
            try
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                if (dispatcher == null)
                    return;

                DispatcherFrame frame = new DispatcherFrame();

                // Background priority sits below input and render work, so this callback, which
                // ends the frame, runs only after that queued work is done.
                dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new DispatcherOperationCallback(delegate(object state)
                    {
                        ((DispatcherFrame)state).Continue = false;
                        return null;
                    }),
                    frame);

                // Blocks here in a nested message loop until the callback sets Continue to false.
                Dispatcher.PushFrame(frame);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
