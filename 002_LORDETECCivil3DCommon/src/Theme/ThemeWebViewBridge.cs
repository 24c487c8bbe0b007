/*
 * Keeps a WebView2 page in step with the host's colour theme. CreateHostPayload supplies the
 * initial JSON, and the constructor subscribes to ThemeService.ThemeChanged. On each change the
 * handler moves to the WebView's dispatcher thread. It then replaces the "theme" host object with
 * a new JSON string and posts a civilThemeChanged web message, so the page can either read the
 * current value or react to the message. Dispose removes the subscription. Until it is called, the
 * static event keeps the bridge and its WebView reachable.
 */
using System;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Theme
{
    internal sealed class ThemeWebViewBridge : IDisposable
    {
        internal const string HostObjectName = "theme";
        internal const string ThemeMessageType = "civilThemeChanged";

        private readonly WebView2 _webView;
        private readonly WebView2InitLogger _logger;
        private bool _disposed;

        public ThemeWebViewBridge(WebView2 webView, WebView2InitLogger logger)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            // The logger is optional, and every logging call goes through ?. for that reason.
            _logger = logger;

            ThemeService.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Returns a JSON string such as {"themeMode":"dark"}. It reads CurrentTheme, which queries
        /// the system variable afresh.
        /// </summary>
        public string CreateHostPayload()
        {
            return SerializeHostPayload(ThemeService.CurrentTheme);
        }

        private void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                // ThemeChanged arrives on whatever thread raised the system variable event.
                // WebView2 must be touched on its UI thread, so the work runs directly when
                // already there and is otherwise queued with BeginInvoke. Exceptions inside the
                // queued call are not caught by this try block.
                var dispatcher = _webView?.Dispatcher;

                if (dispatcher != null)
                {
                    if (dispatcher.CheckAccess())
                    {
                        ApplyTheme(e);
                    }
                    else
                    {
                        dispatcher.BeginInvoke(new Action(() => ApplyTheme(e)));
                    }
                }
                else
                {
                    ApplyTheme(e);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage("Failed to dispatch Civil 3D theme update", ex);
            }
        }

        private void ApplyTheme(ThemeChangedEventArgs change)
        {
            // CoreWebView2 stays null until the control finishes initialising, so a change that
            // arrives before then is dropped.
            if (_webView?.CoreWebView2 == null)
            {
                return;
            }

            var theme = change.Theme;
            var hostPayload = SerializeHostPayload(theme);

            try
            {
                // The host object is removed before it is added, so that the name ends up bound to
                // the new value. An ArgumentException is ignored. An InvalidOperationException
                // abandons the whole update. Any other error is logged, and the add is still
                // attempted.
                _webView.CoreWebView2.RemoveHostObjectFromScript(HostObjectName);
            }
            catch (ArgumentException)
            {
                // Host object could not be removed because it does not exist; ignore.
            }
            catch (InvalidOperationException)
            {
                // CoreWebView2 is no longer available; nothing to update.
                return;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage("Failed to remove Civil 3D theme host object", ex);
            }

            try
            {
                // The host object is the JSON string itself, not a structured object.
                _webView.CoreWebView2.AddHostObjectToScript(HostObjectName, hostPayload);
            }
            catch (Exception ex)
            {
                _logger?.LogMessage("Failed to update Civil 3D theme host object", ex);
            }

            try
            {
                var message = SerializeMessagePayload(theme);
                // Produces, for example, {"type":"civilThemeChanged","themeMode":"light"}.
                // PostWebMessageAsJson needs valid JSON, which the serializer provides.
                _webView.CoreWebView2.PostWebMessageAsJson(message);
            }
            catch (Exception ex)
            {
                _logger?.LogMessage("Failed to post Civil 3D theme change message", ex);
            }
        }

        /// <summary>
        /// Calling this more than once is harmless. It does not dispose the WebView, which the
        /// bridge does not own.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            ThemeService.ThemeChanged -= OnThemeChanged;
            _disposed = true;
        }

        private static string SerializeHostPayload(CivilThemeVariant theme)
        {
            return JsonConvert.SerializeObject(new ThemeHostPayload
            {
                ThemeMode = MapTheme(theme)
            });
        }

        private static string SerializeMessagePayload(CivilThemeVariant theme)
        {
            return JsonConvert.SerializeObject(new ThemeMessagePayload
            {
                Type = ThemeMessageType,
                ThemeMode = MapTheme(theme)
            });
        }

        private static string MapTheme(CivilThemeVariant theme)
        {
            // Any variant other than Dark maps to "light".
            return theme == CivilThemeVariant.Dark ? "dark" : "light";
        }

        /// <summary>
        /// The JsonProperty attributes fix the camelCase names that the page sees, whatever the C#
        /// property names are.
        /// </summary>
        private class ThemeHostPayload
        {
            [JsonProperty("themeMode")]
            public string ThemeMode { get; set; }
        }

        private class ThemeMessagePayload
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("themeMode")]
            public string ThemeMode { get; set; }
        }
    }
}
