/*
 * Extracts the text of a WebView2 web message, preferring its plain string form and falling back
 * to its JSON form. The result is remembered per event-args instance, so repeated calls for the
 * same message return the same text without reading the args again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public static class WebView2MessageHelper
    {
        /// <summary>
        /// ConditionalWeakTable keys on the args instance without keeping it alive; an entry goes
        /// away once its args object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreWebView2WebMessageReceivedEventArgs, CachedMessage> CachedMessages =
            new ConditionalWeakTable<CoreWebView2WebMessageReceivedEventArgs, CachedMessage>();

        private sealed class CachedMessage
        {
            internal string Text { get; set; }
        }

        public static string GetMessageText(CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (e == null)
            {
                return null;
            }

            if (CachedMessages.TryGetValue(e, out CachedMessage cached))
            {
                return cached.Text;
            }

            try
            {
                // TryGetWebMessageAsString throws ArgumentException when the message was not
                // posted as a string. A null, empty or whitespace-only string also falls through
                // to the JSON form.
                string stringMessage = e.TryGetWebMessageAsString();
                if (!string.IsNullOrWhiteSpace(stringMessage))
                {
                    CacheMessageText(e, stringMessage);
                    return stringMessage;
                }
            }
            catch (ArgumentException)
            {
                // Fallback to JSON below
            }

            string jsonMessage = e.WebMessageAsJson;
            CacheMessageText(e, jsonMessage);
            return jsonMessage;
        }

        internal static void CacheMessageText(CoreWebView2WebMessageReceivedEventArgs e, string message)
        {
            if (e == null)
            {
                return;
            }

            // Add throws on an existing key, so the old entry is removed first; this lets a caller
            // overwrite text cached earlier.
            CachedMessages.Remove(e);
            CachedMessages.Add(e, new CachedMessage { Text = message });
        }
    }
}
