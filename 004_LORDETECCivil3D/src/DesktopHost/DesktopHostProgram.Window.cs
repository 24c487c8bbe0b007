using System;
using System.Windows;

namespace LORDETEC.Civil3D.DesktopHost {
    internal static partial class DesktopHostProgram {
        /// <summary>
        /// The start's WPF part: under Mono, PresentationFramework does not load and a call to
        /// either method fails before it runs. The application object is what shared WPF code
        /// finds the UI thread by (Application.Current.Dispatcher, e.g. the browser sign-in's
        /// cookie writer); it never shuts the companion down itself, --shutdown does.
        /// </summary>
        static partial void CreateApplication() {
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        }

        static partial void OpenWindow(string route, string title, DesktopBugReportPayload payload, int? civilYear, Action onClosed, Action onSubmitted,
            ref Action<DesktopBugReportPayload> updatePayload) {
            var window = new DesktopHostedWindow(route, title, payload, civilYear);
            if (onSubmitted != null) {
                window.BugReportSubmitted += reportId => onSubmitted();
            }
            if (onClosed != null) {
                window.Closed += (sender, e) => onClosed();
            }
            window.Show();
            window.Activate();
            updatePayload = window.UpdateBugReportPayload;
        }
    }
}
