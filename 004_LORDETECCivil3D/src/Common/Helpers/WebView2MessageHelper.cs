using System;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;

namespace LORDETEC.Civil3D.Common.Helpers;

/// <summary>
/// Helper class for processing WebView2 messages.
/// Uses TryGetWebMessageAsString() with a fallback to the JSON form of the message.
/// </summary>
public static class WebView2MessageHelper
{
    private sealed class CachedMessage
    {
        internal string Text { get; set; }
    }

    /// <summary>
    /// Keyed weakly by the event args, so the cached text lives only as long as the args object and
    /// does not keep it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<CoreWebView2WebMessageReceivedEventArgs, CachedMessage>
        CachedMessages = new();

    /// <summary>
    /// Extracts the message text from a <see cref="CoreWebView2WebMessageReceivedEventArgs"/> object.
    /// </summary>
    /// <remarks>
    /// Always read the message before performing async work in the same handler. WPF may reject
    /// COM access after an await with ArgumentException: Message is not available.
    /// </remarks>
    public static string GetMessageText(CoreWebView2WebMessageReceivedEventArgs? e)
    {
        if (e == null)
        {
            return null;
        }

        // Cached text is returned without touching COM, so a message cached before an await can
        // still be read after it.
        if (CachedMessages.TryGetValue(e, out CachedMessage cached))
        {
            return cached.Text;
        }

        try
        {
            // An ArgumentException or a blank string falls through to the JSON form, which is
            // cached too.
            string message = e.TryGetWebMessageAsString();
            if (!string.IsNullOrWhiteSpace(message))
            {
                CacheMessageText(e, message);
                return message;
            }
        }
        catch (ArgumentException)
        {
        }

        string json = e.WebMessageAsJson;
        CacheMessageText(e, json);
        return json;
    }

    /// <summary>
    /// Assigns message text to the event without reading <see cref="CoreWebView2WebMessageReceivedEventArgs"/>.
    /// </summary>
    internal static void CacheMessageText(CoreWebView2WebMessageReceivedEventArgs? e, string message)
    {
        if (e == null)
        {
            return;
        }

        // Remove comes first because ConditionalWeakTable.Add throws on an existing key.
        CachedMessages.Remove(e);
        CachedMessages.Add(e, new CachedMessage { Text = message });
    }
}
