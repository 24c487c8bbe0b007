/*
 * Decides whether a message arriving over the auth bridge may be acted on. Only the AuthLogout and
 * AuthSessionAvailable event types pass, and only when the sending page's origin matches the
 * configured app URL. A match takes one of two routes: a loopback pair on the same port for local
 * development, or an allowed https host whose scheme, host and port equal those of the configured
 * URL.
 */
using System;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal static class AuthBridgeOriginValidator
    {
        private const string PreviewDomainSuffix = ".preview.lordetec.example";
        private const string AmplifyDomainSuffix = ".amplifyapp.com";

        internal static bool IsAllowedAuthBridgeEvent(
            string eventType,
            string sourceUrl,
            string configuredAppUrl)
        {
            var isSupportedEvent =
                string.Equals(eventType, "AuthLogout", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eventType, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase);

            // The event check runs first, so an unsupported type is rejected without parsing
            // either URL.
            return isSupportedEvent && IsTrustedSource(sourceUrl, configuredAppUrl);
        }

        internal static bool IsTrustedSource(
            string sourceUrl,
            string configuredAppUrl)
        {
            // Both URLs must be absolute with a non-empty host; a null, relative or host-less URL
            // rejects the source.
            if (!TryParseAbsoluteUri(sourceUrl, out var sourceUri) ||
                !TryParseAbsoluteUri(configuredAppUrl, out var configuredAppUri))
            {
                return false;
            }

            // Local development: both origins must be loopback and on the same port.
            if (IsLoopbackOrigin(sourceUri) &&
                IsLoopbackOrigin(configuredAppUri) &&
                sourceUri.Port == configuredAppUri.Port)
            {
                return true;
            }

            return IsAllowedHostedOrigin(sourceUri) &&
                   Uri.Compare(
                       sourceUri,
                       configuredAppUri,
                       UriComponents.SchemeAndServer,
                       UriFormat.Unescaped,
                       StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static bool IsAllowedHostedOrigin(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host ?? string.Empty;
            return host.Equals("app.lordetec.example", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals("app-dev.lordetec.example", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals("app-staging.lordetec.example", StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(PreviewDomainSuffix, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(AmplifyDomainSuffix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLoopbackOrigin(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host ?? string.Empty;
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseAbsoluteUri(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   uri != null &&
                   !string.IsNullOrWhiteSpace(uri.Host);
        }
    }
}
