using System;

namespace LORDETEC.Civil3D.DesktopHost {
    internal static partial class DesktopHostProgram {
        /// <summary>
        /// The one place the start touches WPF: under Mono, PresentationFramework does not load
        /// and the call to this method fails before it runs.
        /// </summary>
        static partial void OpenWindow(string route, string title, DesktopBugReportPayload payload, int? civilYear, Action onClosed, ref bool opened) {
            var window = new DesktopHostedWindow(route, title, payload, civilYear);
            if (onClosed != null) {
                window.Closed += (sender, e) => onClosed();
            }
            window.Show();
            window.Activate();
            opened = true;
        }
    }
}
