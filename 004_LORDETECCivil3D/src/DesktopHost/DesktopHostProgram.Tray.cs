using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.DesktopHost {
    internal static partial class DesktopHostProgram {
        /// <summary>The tray's menu, which hands work to the tray thread (null where no tray could be shown), and its notify icon.</summary>
        private static Control _tray;
        private static NotifyIcon _trayIcon;
        private static volatile bool _installOnBalloonClick;

        /// <summary>
        /// The companion's notify icon, on a thread of its own that runs the Windows Forms message
        /// loop (the start's thread runs the dispatcher's). Its balloon shows the update notices; a
        /// click on one that offers it installs the update, as Install Update in its menu does,
        /// enabled while the coordinator says an update is available. Returns once the tray is up or
        /// could not be shown (no display under Mono): the start then runs on without it.
        /// </summary>
        private static void StartTray() {
            using (var started = new ManualResetEventSlim()) {
                var thread = new Thread(() => {
                    try {
                        var installUpdate = new ToolStripMenuItem("Install Update") { Enabled = _updateCoordinator.UpdateAvailable };
                        installUpdate.Click += (sender, e) => InstallUpdate();
                        var menu = new ContextMenuStrip();
                        menu.Items.Add(installUpdate);
                        // Its handle made, the menu is what other threads hand the tray's work to.
                        _ = menu.Handle;
                        _trayIcon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
                        _trayIcon.BalloonTipClicked += (sender, e) => OnTrayBalloonClicked();
                        _updateCoordinator.UpdateAvailabilityChanged += () => {
                            bool available = _updateCoordinator.UpdateAvailable;
                            menu.BeginInvoke(new Action(() => installUpdate.Enabled = available));
                        };
                        _tray = menu;
                    }
                    catch (TypeInitializationException ex) {
                        WebView2InitLogger.Instance.LogMessage("[DesktopHost] The tray could not be shown", ex);
                        Report("No tray here (" + ex.GetType().Name + "): update notices are only printed");
                        return;
                    }
                    finally {
                        started.Set();
                    }
                    Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                started.Wait();
            }
        }

        /// <summary>Takes the icon out of the tray and ends the tray's loop.</summary>
        private static void StopTray() {
            _tray?.Invoke(new Action(() => {
                _trayIcon.Dispose();
                Application.ExitThread();
            }));
            _tray = null;
        }

        private static void Notify(ToolTipIcon icon, string title, string text, bool installOnClick) {
            Report(title + ": " + text);
            _installOnBalloonClick = installOnClick;
            _tray?.BeginInvoke(new Action(() => _trayIcon.ShowBalloonTip(10000, title, text, icon)));
        }

        /// <summary>A click on the balloon installs the update when its notice offers that ("Click to install when ready").</summary>
        internal static void OnTrayBalloonClicked() {
            if (_installOnBalloonClick) {
                InstallUpdate();
            }
        }

        /// <summary>Install Update: the install runs on the dispatcher, as the update checks do.</summary>
        internal static void InstallUpdate() {
            Report("Installing the pending update");
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _ = _updateCoordinator.InstallPendingUpdateAsync()));
        }
    }
}
