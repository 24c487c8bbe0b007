/*
 * Maps the web app's base URL to the matching API base URL, returned as scheme, host and optional
 * port with no path or trailing slash. ResolveApiBaseUrl tries loopback first, then the preview
 * and hosted-preview rules in TryResolvePreviewApiUrl, then the app-to-api host rewrites. A blank
 * or non-absolute input yields null.
 */
using System;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal static class AuthApiUrlResolver
    {
        private const string PreviewDomainSuffix = ".preview.lordetec.io";
        private const string AmplifyDomainSuffix = ".amplifyapp.com";

        internal static string ResolveApiBaseUrl(string appBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(appBaseUrl))
            {
                return null;
            }

            if (!Uri.TryCreate(appBaseUrl, UriKind.Absolute, out var appUri))
            {
                return null;
            }

            var host = appUri.Host ?? string.Empty;
            var scheme = appUri.Scheme;
            var port = appUri.IsDefaultPort ? -1 : appUri.Port;

            // Any loopback app URL maps to the fixed local API, whatever its scheme, port or path.
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return "http://localhost:8000";
            }

            // Checked before the app- rewrite, so preview hosts are resolved here rather than by
            // the rules below.
            if (TryResolvePreviewApiUrl(host, out var previewApiBaseUrl))
            {
                return previewApiBaseUrl;
            }

            // e.g. app-staging.example.com becomes api-staging.example.com; a host matching
            // neither rule keeps its name.
            if (host.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
            {
                host = "api-" + host.Substring("app-".Length);
            }
            else if (string.Equals(host, "app.lordetec.io", StringComparison.OrdinalIgnoreCase))
            {
                host = "api.lordetec.io";
            }

            var builder = new UriBuilder(scheme, host);
            if (port > 0)
            {
                builder.Port = port;
            }

            return builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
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
                    apiBaseUrl = "https://" + host;
                    return true;
                }

                apiBaseUrl = "https://api-" + host;
                return true;
            }

            if (!host.EndsWith(AmplifyDomainSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var firstDot = host.IndexOf('.');
            if (firstDot <= 0)
            {
                return false;
            }

            var appSubdomain = host.Substring(0, firstDot);
            if (string.IsNullOrWhiteSpace(appSubdomain))
            {
                return false;
            }

            apiBaseUrl = "https://api-" + appSubdomain + PreviewDomainSuffix;
            return true;
        }
    }
}
