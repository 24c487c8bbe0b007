/*
 * Handles auth cookies whose names may carry an environment prefix such as dev_ or staging_.
 * Callers build an ordered list of candidate names from a base name and an optional current
 * prefix, and the prefix can be inferred from an API host. The cookie collection is then searched
 * for the first candidate with a non-empty value, using caller-supplied selectors for each
 * cookie's name, value and optional path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal static class AuthCookieNameResolver
    {
        /// <summary>
        /// The empty prefix comes first, so the unprefixed base name is the first known variant
        /// tried after any current prefix.
        /// </summary>
        private static readonly string[] KnownPrefixes =
        {
            string.Empty,
            "dev_",
            "staging_",
            "production_",
            "prod_",
            "develop_",
        };

        internal static IReadOnlyList<string> GetCookieNameVariants(
            string baseName,
            string currentPrefix = null)
        {
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return Array.Empty<string>();
            }

            IEnumerable<string> prefixesToTry = Enumerable.Empty<string>();
            if (!string.IsNullOrWhiteSpace(currentPrefix))
            {
                // The prefix is trimmed but otherwise used as given, so it must already include
                // any separator.
                prefixesToTry = new[] { currentPrefix.Trim() };
            }

            // Example: baseName access_token with currentPrefix feat_ gives feat_access_token,
            // then access_token, dev_access_token and so on through develop_access_token. With
            // currentPrefix dev_, the later dev_ duplicate is dropped case-insensitively.
            return prefixesToTry
                .Concat(KnownPrefixes)
                .Select(prefix => prefix + baseName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal static string InferCookiePrefixFromApiBaseUrl(string apiBaseUrl)
        {
            if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            {
                return string.Empty;
            }

            var host = uri.Host;
            if (host.StartsWith("api-dev.", StringComparison.OrdinalIgnoreCase))
            {
                return "dev_";
            }

            if (host.StartsWith("api-staging.", StringComparison.OrdinalIgnoreCase))
            {
                return "staging_";
            }

            if (host.StartsWith("api-", StringComparison.OrdinalIgnoreCase))
            {
                // Example: api-feat.preview.lordetec.example gives "feat_". A bare "api-" label
                // gives no prefix.
                var firstLabel = host.Split('.')[0];
                if (firstLabel.Length > "api-".Length)
                {
                    return firstLabel.Substring("api-".Length) + "_";
                }
            }

            // An unparseable URL, a host with no api- label, or a bare host such as
            // api.lordetec.example yields an empty prefix.
            return string.Empty;
        }

        internal static string FindCookieValueByNameVariants<TCookie>(
            IEnumerable<TCookie> cookies,
            Func<TCookie, string> nameSelector,
            Func<TCookie, string> valueSelector,
            IEnumerable<string> candidateNames)
        {
            // Runs the same search with no path selector, so every cookie ranks 0 and the last
            // non-empty cookie seen for a name wins.
            return FindCookieValueByNameVariants(
                cookies,
                nameSelector,
                valueSelector,
                pathSelector: null,
                candidateNames);
        }

        /// <summary>
        /// Picks the non-empty cookie for the first matching candidate name (preference order preserved),
        /// across all host paths. Several cookies may share the same logical name (e.g. path
        /// "/" vs "/app"); when they do, the one with the longest non-root path wins.
        /// Length >= rather than > so equal-rank duplicates still take the later cookie.
        /// </summary>
        internal static string FindCookieValueByNameVariants<TCookie>(
            IEnumerable<TCookie> cookies,
            Func<TCookie, string> nameSelector,
            Func<TCookie, string> valueSelector,
            Func<TCookie, string> pathSelector,
            IEnumerable<string> candidateNames)
        {
            if (cookies == null || nameSelector == null || valueSelector == null || candidateNames == null)
            {
                return null;
            }

            // Blank candidates are dropped and duplicates collapsed; with nothing left, the search
            // returns null without enumerating the cookies.
            var nameList = candidateNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (nameList.Length == 0)
            {
                return null;
            }

            // One pass keeps the best non-empty value for each case-insensitive cookie name. Blank
            // names and blank values are skipped, so they can never displace a usable cookie.
            var cookieBestByName = new Dictionary<string, CookiePick>(StringComparer.OrdinalIgnoreCase);
            foreach (var cookie in cookies)
            {
                var cookieName = nameSelector(cookie);
                if (string.IsNullOrWhiteSpace(cookieName))
                {
                    continue;
                }

                var cookieValue = valueSelector(cookie);
                if (string.IsNullOrWhiteSpace(cookieValue))
                {
                    continue;
                }

                var pathRank = CookiePathSpecificityRank(
                    pathSelector != null ? pathSelector(cookie) : null);

                if (!cookieBestByName.TryGetValue(cookieName, out var existing))
                {
                    cookieBestByName[cookieName] = new CookiePick(cookieValue, pathRank);
                }
                else if (pathRank >= existing.PathSpecificityRank)
                {
                    // Example: token at path / (rank 0) followed by token at /app (rank 4) keeps
                    // the /app value; a second /app cookie would replace it again.
                    cookieBestByName[cookieName] = new CookiePick(cookieValue, pathRank);
                }
            }

            // Candidates are tried in list order, not cookie order, so an earlier candidate with
            // any stored value beats a later candidate even if the later cookie has a longer path.
            return nameList
                .Select(candidateName =>
                {
                    if (!cookieBestByName.TryGetValue(candidateName, out var pick))
                    {
                        return null;
                    }

                    return pick.Value;
                })
                .FirstOrDefault(value => value != null);
        }

        /// <summary>
        /// Longer non-empty paths are more specific (e.g. "/app" > "/" > null). Used to prefer
        /// non-root cookies when several share the same name.
        /// </summary>
        private static int CookiePathSpecificityRank(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return 0;
            }

            // Trailing slashes are removed before measuring, so / ranks 0 like no path, and /app/
            // ranks 4 like /app.
            var trimmed = path.TrimEnd('/');
            return trimmed.Length == 0 ? 0 : trimmed.Length;
        }

        private readonly struct CookiePick
        {
            public CookiePick(string value, int pathSpecificityRank)
            {
                Value = value;
                PathSpecificityRank = pathSpecificityRank;
            }

            public string Value { get; }

            public int PathSpecificityRank { get; }
        }
    }
}
