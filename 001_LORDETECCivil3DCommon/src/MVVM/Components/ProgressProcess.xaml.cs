/*
 * Shows live progress of a running process, pushed as JSON over a local WebSocket. On load the
 * control resets its display, subscribes to a WebSocketClientHelper's message and status events,
 * and connects to the shared listener URL. On unload it unsubscribes and disconnects. Each message
 * is parsed off the UI thread, then the task, status, class and a text summary are written to
 * named elements through the Dispatcher. Percentages feed a chain of short eased animations that
 * share _targetValue, _isAnimating and _lastUpdate, so a later message retargets a running chain
 * instead of starting a second one.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Core;
using LORDETEC.Civil3D.Common.MVVM.Helpers;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.MVVM.Components
{
    public partial class ProgressProcess : UserControl
    {
        public static ProgressProcess Instance { get; set; }
        private string _lastResult = null;

        private WebSocketClientHelper _wsHelper;
        /// <summary>
        /// _targetValue is the percentage the step chain is heading for, _isAnimating is true while
        /// a chain runs, and _lastUpdate throttles how often a new chain may start.
        /// </summary>
        private double _targetValue = 0;
        private bool _isAnimating = false;
        private DateTime _lastUpdate = DateTime.MinValue;

        public ProgressProcess()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ResetProgress();

            // Ensure the WebSocket server is running
            var server = WebSocketServerManager.Server;

            // Initialize and connect the WebSocket client using the shared listener URL
            _wsHelper = new WebSocketClientHelper();
            _wsHelper.OnMessageReceived += ProcessWebSocketMessage;
            _wsHelper.OnStatusChanged += UpdateStatus;

            // ConnectAsync awaits the receive loop, so this await finishes only after the
            // connection ends. Message and status events fire from that loop, not from the UI
            // thread.
            await _wsHelper.ConnectAsync(WebSocketServerManager.ListenerUrl);
        }

        private async void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_wsHelper != null)
            {
                _wsHelper.OnMessageReceived -= ProcessWebSocketMessage;
                _wsHelper.OnStatusChanged -= UpdateStatus;
                await _wsHelper.DisconnectAsync();
            }
        }

        private async void ProcessWebSocketMessage(string json)
        {
            try
            {
                var obj = JObject.Parse(json);
                string task = obj["task"]?.ToString() ?? "Unknown";
                string status = obj["status"]?.ToString() ?? "In Progress";
                // A missing percentage gives 0, which AnimateProgress treats as a reset. A
                // non-numeric value throws, and like malformed JSON the message is then dropped by
                // the catch, leaving the display unchanged.
                double percent = obj["percentage"]?.ToObject<double>() ?? 0;
                string className = obj["youAreIn"]?.ToString();

                // Build result summary
                string result = "";
                // Every property except percentage, including task and status, becomes one "name:
                // value" line. For example, {"task":"Load","percentage":40} gives "task: Load\n".
                foreach (var prop in obj.Properties())
                {
                    if (prop.Name != "percentage")
                        result += $"{prop.Name}: {prop.Value}\n";
                }
                _lastResult = string.IsNullOrWhiteSpace(result) ? null : result;

                // Only update UI on UI thread
                await Dispatcher.InvokeAsync(() =>
                {
                    TaskTextBlock.Text = task;
                    StatusTextBlock.Text = status;
                    AnimateProgress(percent);

                    ClassTextBlock.Text = string.IsNullOrWhiteSpace(className) ? "" : $"Class: {className}";
                    ClassTextBlock.Visibility = string.IsNullOrWhiteSpace(className) ? Visibility.Collapsed : Visibility.Visible;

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
            catch (Exception)
            {
            }
        }

        private void UpdateStatus(string text)
        {
            // Status events arrive on the socket's thread, so the text is set through the
            // Dispatcher. The call is not awaited.
            this.Dispatcher.InvokeAsync(() =>
            {
                StatusTextBlock.Text = text;
            });
        }

        public void ResetProgress()
        {
            if (ProgressBar == null || ResultTextBlock == null || ProgressText == null)
                return;

            // The running animation is removed first because an animation that holds its end value
            // would keep overriding the Value set next.
            ProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
            ProgressBar.Value = 0;
            ProgressText.Text = "0%";
            _targetValue = 0;
            _isAnimating = false;
            _lastResult = null;
            ResultTextBlock.Text = "";
            ResultTextBlock.Visibility = Visibility.Collapsed;
        }

        private void AnimateProgress(double toValue)
        {
            // Clamp value to [0,100]
            toValue = Math.Max(0, Math.Min(100, toValue));
            // Progress never moves backward except to 0. With a target of 40, a message saying 30
            // keeps 40, while 0 resets the bar at once.
            if (toValue > 0 && toValue < _targetValue)
                toValue = _targetValue;
            _targetValue = toValue;
            if (toValue == 0)
            {
                ProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
                ProgressBar.Value = 0;
                ProgressText.Text = "0%";
                _isAnimating = false;
                return;
            }
            // A start within 50 ms of the last one only records the target, and the bar moves on
            // the next accepted call. A running chain picks up the new _targetValue at its next
            // step.
            if ((DateTime.Now - _lastUpdate).TotalMilliseconds < 50 || _isAnimating) return;
            _lastUpdate = DateTime.Now;
            AnimateStep();
        }

        private void AnimateStep()
        {
            _isAnimating = true;
            double from = ProgressBar.Value;
            double to = from + (_targetValue - from) * 0.2; // Ease in: move part of the way to target
            var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(100))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            // Each 100 ms step closes 20% of the remaining gap, so going from 0 to 100 the bar
            // reaches 20, then 36, then 48.8. After 24 steps the gap is below 0.5 and the value is
            // set straight to the target, about 2.4 s in all.
            anim.Completed += (s, e) =>
            {
                ProgressText.Text = $"{ProgressBar.Value:0}%";
                // If close enough, finish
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
            ProgressBar.BeginAnimation(RangeBase.ValueProperty, anim);
        }
    }
}
