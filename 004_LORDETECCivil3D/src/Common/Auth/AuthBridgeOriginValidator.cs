/*
 * Decides whether an auth bridge message may be acted on by comparing the URL it came from with
 * the configured app URL. IsAllowedAuthBridgeEvent filters on event type and then defers to
 * IsTrustedSource. IsTrustedSource accepts either a loopback pair with matching ports or an
 * allow-listed https host whose origin equals the configured one. Unparseable or host-less URLs
 * are rejected.
 */
using System;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal static class AuthBridgeOriginValidator
    {
        private const string PreviewDomainSuffix = ".preview.lordetec.io";
        private const string AmplifyDomainSuffix = ".amplifyapp.com";

        internal static bool IsAllowedAuthBridgeEvent(string eventType, string sourceUrl, string configuredAppUrl)
        {
            // Only the logout and session-available events pass, compared case-insensitively; any
            // other type is rejected before the URLs are looked at.
            if (!string.Equals(eventType, "AuthLogout", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(eventType, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return IsTrustedSource(sourceUrl, configuredAppUrl);
        }

        internal static bool IsTrustedSource(string sourceUrl, string configuredAppUrl)
        {
            if (!TryParseAbsoluteUri(sourceUrl, out var sourceUri) ||
                !TryParseAbsoluteUri(configuredAppUrl, out var configuredUri))
            {
                return false;
            }

            if (IsLoopbackOrigin(sourceUri) &&
                IsLoopbackOrigin(configuredUri) &&
                sourceUri.Port == configuredUri.Port)
            {
                return true;
            }

            // Being on the allow list is not enough: scheme, host and port must also equal the
            // configured URL, so a preview source is accepted only when that same preview is the
            // configured app.
            if (IsAllowedHostedOrigin(sourceUri) &&
                Uri.Compare(
                    sourceUri,
                    configuredUri,
                    UriComponents.SchemeAndServer,
                    UriFormat.Unescaped,
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            return false;
        }

        private static bool IsAllowedHostedOrigin(Uri uri)
        {
            // Plain http never qualifies as a hosted origin.
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host ?? string.Empty;
            return string.Equals(host, "app.lordetec.io", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(host, "app-dev.lordetec.io", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(host, "app-staging.lordetec.io", StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(PreviewDomainSuffix, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(AmplifyDomainSuffix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLoopbackOrigin(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host ?? string.Empty;
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseAbsoluteUri(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri != null && !string.IsNullOrWhiteSpace(uri.Host);
        }
    }
}
