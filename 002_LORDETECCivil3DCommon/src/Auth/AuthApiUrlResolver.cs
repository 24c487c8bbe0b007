/*
 * Maps the web app's base URL to the base URL of its backend API by rewriting the host, and
 * returns an origin with no path or trailing slash. Loopback hosts map to a fixed local API.
 * Preview and Amplify hosts map to an https preview API host. Other hosts swap a leading app label
 * for api and keep their scheme and any non-default port.
 */
using System;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal static class AuthApiUrlResolver
    {
        private const string PreviewDomainSuffix = ".preview.lordetec.example";
        private const string AmplifyDomainSuffix = ".amplifyapp.com";

        internal static string ResolveApiBaseUrl(string appBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(appBaseUrl))
            {
                return null;
            }

            // Relative or malformed URLs return null, the same as blank input.
            if (!Uri.TryCreate(appBaseUrl, UriKind.Absolute, out var appUri))
            {
                return null;
            }

            var host = appUri.Host ?? string.Empty;
            var scheme = appUri.Scheme;
            var port = appUri.IsDefaultPort ? -1 : appUri.Port;

            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                // The app URL's scheme and port are ignored here; any loopback app maps to this
                // one address.
                return "http://localhost:8000";
            }

            if (TryResolvePreviewApiUrl(host, out var previewApiBaseUrl))
            {
                return previewApiBaseUrl;
            }

            if (host.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
            {
                host = "api-" + host.Substring(4);
            }
            else if (host.Equals("app.lordetec.example", StringComparison.OrdinalIgnoreCase))
            {
                host = "api.lordetec.example";
            }

            var uriBuilder = new UriBuilder(scheme, host);
            if (port > 0)
            {
                uriBuilder.Port = port;
            }

            // GetLeftPart keeps only scheme, host and any explicit port, so a path or query in the
            // app URL never reaches the result.
            return uriBuilder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        private static bool TryResolvePreviewApiUrl(string host, out string apiBaseUrl)
        {
            apiBaseUrl = null;

            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            if (host.EndsWith(PreviewDomainSuffix, StringComparison.OrdinalIgnoreCase))
            {
                if (host.StartsWith("api-", StringComparison.OrdinalIgnoreCase))
                {
                    apiBaseUrl = $"https://{host}";
                    return true;
                }

                apiBaseUrl = $"https://api-{host}";
                return true;
            }

            if (!host.EndsWith(AmplifyDomainSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var firstSeparatorIndex = host.IndexOf('.');
            if (firstSeparatorIndex <= 0)
            {
                return false;
            }

            var branchSegment = host.Substring(0, firstSeparatorIndex);
            if (string.IsNullOrWhiteSpace(branchSegment))
            {
                return false;
            }

            apiBaseUrl = $"https://api-{branchSegment}{PreviewDomainSuffix}";
            return true;
        }
    }
}
