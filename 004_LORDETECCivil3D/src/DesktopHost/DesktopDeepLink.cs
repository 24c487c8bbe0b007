/*
 * Turns a "lordetec:" link on the command line into the app's own flags. IsDeepLink detects a link
 * anywhere in the arguments. ExpandArguments swaps the arguments for the route's flags, or for
 * none at all when the link is invalid or comes with other arguments. TryParse validates the URI
 * and maps host plus path through a fixed table, adding "--civil-year" for the testing-files route
 * when the query holds a year that DesktopCommandLine.TryGetCivilYear accepts.
 */
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal static class DesktopDeepLink
    {
        internal const string Scheme = "lordetec";

        /// <summary>
        /// Longer links are rejected before any URI parsing.
        /// </summary>
        private const int MaxLinkLength = 256;

        /// <summary>
        /// Keys are host and path joined, without outer slashes, and matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> RouteFlags =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"login", "--sign-in-browser"},
                {"open/login", "--open-login"},
                {"open/bug-report", "--open-bug-report"},
                {"open/test-report", "--open-test-report"},
                {"open/testing-files", "--open-testing-files"},
            };

        internal static bool IsDeepLink(string[] args)
        {
            if (args == null)
                return false;

            foreach (var arg in args)
            {
                // Leading whitespace is allowed; the scheme must be followed by a colon.
                if (arg != null && arg.TrimStart().StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        internal static string[] ExpandArguments(string[] args)
        {
            if (!IsDeepLink(args))
                return args ?? Array.Empty<string>();

            // A link mixed with other arguments, or one that fails to parse, expands to an empty
            // array rather than passing the raw arguments through.
            return args.Length == 1 && TryParse(args[0], out var routeArgs)
                ? routeArgs
                : Array.Empty<string>();
        }

        internal static bool TryParse(string link, out string[] routeArgs)
        {
            routeArgs = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(link) || link.Length > MaxLinkLength)
                return false;

            // Rejects links with user info, an explicit non-default port or a fragment; a query is
            // allowed.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.Fragment))
                return false;

            var route = (uri.Host + uri.AbsolutePath).Trim('/');
            if (!RouteFlags.TryGetValue(route, out var routeFlag))
                return false;

            var arguments = new List<string> { routeFlag };
            // Only this route reads the query; a missing or rejected year still succeeds with just
            // the flag.
            if (string.Equals(routeFlag, "--open-testing-files", StringComparison.Ordinal)
                && TryGetCivilYear(uri.Query, out var civilYear))
            {
                arguments.Add("--civil-year");
                arguments.Add(civilYear);
            }

            routeArgs = arguments.ToArray();
            return true;
        }

        private static bool TryGetCivilYear(string query, out string civilYear)
        {
            civilYear = null;
            // The first "civil-year" pair decides the result, and a rejected value returns false
            // without looking further. Pairs without "=" or with an empty name are skipped, and
            // the value is not URL-decoded.
            foreach (var pair in (query ?? string.Empty).TrimStart('?').Split('&'))
            {
                var separator = pair.IndexOf('=');
                if (separator <= 0
                    || !string.Equals(pair.Substring(0, separator), "civil-year", StringComparison.OrdinalIgnoreCase))
                    continue;

                var value = pair.Substring(separator + 1);
                if (DesktopCommandLine.TryGetCivilYear(new[] { "--civil-year", value }, out var parsed))
                {
                    civilYear = parsed.ToString();
                    return true;
                }
                return false;
            }

            return false;
        }
    }
}
