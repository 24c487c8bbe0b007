/*
 * Shows the progress of a long-running task from JSON messages that arrive over a local WebSocket
 * connection. On load the control resets, touches the shared server, opens a client to its
 * listener URL and routes incoming messages and status text to the UI through the Dispatcher. Each
 * message sets the task, status and class labels, lists every field except the percentage, and
 * feeds the percentage to a forward-only animation. The animation runs as a chain of short steps,
 * and the shared fields _targetValue, _isAnimating and _lastUpdate keep only one chain running at
 * a time.
 */
using LORDETEC.Civil3D.Common.MVVM.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LORDETEC.Civil3D.Common.MVVM.Components
{
    public partial class ProgressProcess : UserControl
    {
        private string _lastResult;
        private WebSocketClientHelper _wsHelper;
        private double _targetValue;
        private bool _isAnimating;
        public static ProgressProcess Instance { get; set; }

        public ProgressProcess()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The await on ConnectAsync does not return until the connection ends, because
        /// ConnectAsync also runs the receive loop.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reset at start
            ResetProgress();

            // Force WebSocket server start
            var server = global::Core.WebSocketServerManager.Server;

            // WebSocket setup
            _wsHelper = new WebSocketClientHelper();
            _wsHelper.OnMessageReceived += ProcessWebSocketMessage;
            _wsHelper.OnStatusChanged += UpdateStatus;
            await _wsHelper.ConnectAsync(global::Core.WebSocketServerManager.ListenerUrl);
        }

        private async void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_wsHelper != null)
            {
                // The handlers are detached before disconnecting, so the "Disconnected" status
                // raised by DisconnectAsync never reaches this control.
                _wsHelper.OnMessageReceived -= ProcessWebSocketMessage;
                _wsHelper.OnStatusChanged -= UpdateStatus;
                await _wsHelper.DisconnectAsync();
            }
        }

        /// <summary>
        /// A message that is not valid JSON, or whose percentage cannot convert to double, throws
        /// inside the try and is dropped without changing the UI.
        /// </summary>
        private async void ProcessWebSocketMessage(string json)
        {
            try
            {
                var data = JObject.Parse(json);
                string task = data["task"]?.ToString() ?? "Unknown";
                string status = data["status"]?.ToString() ?? "In Progress";
                double percent = data["percentage"]?.ToObject<double>() ?? 0;
                string className = data["youAreIn"]?.ToString();


                // Every property except "percentage" is listed, including task, status and
                // youAreIn; for example {"task":"Export","percentage":40} gives "task: Export\n".
                string otherData = "";
                foreach (var prop in data.Properties())
                    if (prop.Name != "percentage")
                        otherData += $"{prop.Name}: {prop.Value}\n";

                _lastResult = string.IsNullOrWhiteSpace(otherData) ? null : otherData;

                // The named elements belong to the UI thread, so all element updates go through
                // the Dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    TaskTextBlock.Text = task;
                    StatusTextBlock.Text = status;
                    AnimateProgress(percent);


                    // Update class 
                    ClassTextBlock.Text = string.IsNullOrWhiteSpace(className) ? "" : $"Class: {className}";
                    ClassTextBlock.Visibility = string.IsNullOrWhiteSpace(className) ? Visibility.Collapsed : Visibility.Visible;


                    // Update result or other data
                    if (!string.IsNullOrWhiteSpace(_lastResult))
                    {
                        ResultTextBlock.Text = _lastResult;
                        ResultTextBlock.Visibility = Visibility.Visible;
                        ResultTextBlock.TextWrapping = TextWrapping.Wrap;
                    }
                    else
                    {
                        ResultTextBlock.Text = "";
                        ResultTextBlock.Visibility = Visibility.Collapsed;
                    }
                });
            }
            catch{ }
        }


        /// <summary>
        /// Goes through the Dispatcher so it works on whatever thread raises the event.
        /// </summary>
        private void UpdateStatus(string text)
        {
            Dispatcher.InvokeAsync(() => StatusTextBlock.Text = text);
        }

        public void ResetProgress()
        {
            // This returns with no change while any of the named elements is still null.
            if (ProgressBar == null || ResultTextBlock == null || ProgressText == null)
                return;

            // Clearing the animation first is needed because an animated value held by HoldEnd
            // takes precedence over a local Value, so setting Value to 0 alone would not show.
            ProgressBar.BeginAnimation(ProgressBar.ValueProperty, null);
            ProgressBar.Value = 0;
            ProgressText.Text = "0%";
            _targetValue = 0;
            _isAnimating = false;
            _lastResult = null;
            ResultTextBlock.Text = "";
            ResultTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on the UI thread; the target is clamped to 0..100 and only moves forward until a
        /// value of 0 or ResetProgress resets it.
        /// </summary>
        private void AnimateProgress(double toValue)
        {
            // Clamp value 
            toValue = Math.Max(0, Math.Min(100, toValue));

            // Only forward movement
            if (toValue > 0 && toValue < _targetValue) toValue = _targetValue;
            // The target is stored before the throttle check, so a step chain that is already
            // running moves toward this newer value.
            _targetValue = toValue;

            // Handle hard reset to zero
            if (toValue == 0)
            {
                ProgressBar.BeginAnimation(ProgressBar.ValueProperty, null);
                ProgressBar.Value = 0;
                ProgressText.Text = "0%";
                _isAnimating = false;
                return;
            }

            // Smoothing throttle
            if ((DateTime.Now - _lastUpdate).TotalMilliseconds < 50 || _isAnimating)
                return;

            _lastUpdate = DateTime.Now;
            AnimateStep();
        }

        /// <summary>
        /// Each step covers 20% of the remaining distance in 100 ms. With the bar at 0 and a target
        /// of 50, the steps end at 10, 18, 24.4 and so on. The chain calls itself from Completed
        /// until it is within 0.5 of the target, then snaps to the target.
        /// </summary>
        private void AnimateStep()
        {
            _isAnimating = true;

            double from = ProgressBar.Value;
            double to = from + (_targetValue - from) * 0.2;

            var animation = new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromMilliseconds(100))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
            };

            animation.Completed += (s, e) =>
            {
                // With HoldEnd, ProgressBar.Value reads the value the animation just finished on.
                ProgressText.Text = $"{ProgressBar.Value:0}%";

                // Continue if not close to the target
                if (Math.Abs(_targetValue - ProgressBar.Value) > 0.5)
                {
                    AnimateStep();
                }
                else
                {
                    _isAnimating = false;
                    ProgressBar.Value = _targetValue;
                    ProgressText.Text = $"{_targetValue:0}%";
                }
            };

            ProgressBar.BeginAnimation(ProgressBar.ValueProperty, animation);
        }

        /// <summary>
        /// MinValue makes the throttle pass on the first call.
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;

    }
}
