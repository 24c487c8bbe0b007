/*
 * Finds an auth cookie whose name may carry an environment prefix. GetCookieNameVariants builds
 * the ordered list of names to try, and InferCookiePrefixFromApiBaseUrl can supply the preferred
 * prefix from an API URL. FindCookieValueByNameVariants scans a cookie collection through
 * caller-supplied selectors, keeps one value per name, and returns the value of the first
 * candidate name present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal static class AuthCookieNameResolver
    {
        /// <summary>
        /// Tried after any current prefix; the empty entry makes the bare base name a candidate.
        /// </summary>
        private static readonly string[] KnownPrefixes =
        {
            string.Empty,
            "dev_",
            "staging_",
            "production_",
            "prod_",
            "develop_"
        };

        /// <summary>
        /// Candidate value for one cookie name, together with the rank of its path, used to choose
        /// among same-name cookies.
        /// </summary>
        private struct CookiePick
        {
            public CookiePick(string value, int pathSpecificityRank)
            {
                Value = value;
                PathSpecificityRank = pathSpecificityRank;
            }

            public string Value { get; }

            public int PathSpecificityRank { get; }
        }

        internal static IReadOnlyList<string> GetCookieNameVariants(string baseName, string currentPrefix = null)
        {
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return Array.Empty<string>();
            }

            var prefixes = Enumerable.Empty<string>();
            if (!string.IsNullOrWhiteSpace(currentPrefix))
            {
                // The current prefix goes first so it wins the lookup; duplicates are then dropped
                // case-insensitively, keeping the first. E.g. session with staging_ gives
                // staging_session, session, dev_session, production_session, prod_session,
                // develop_session.
                prefixes = new[] { currentPrefix.Trim() };
            }

            return prefixes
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

            // Generic rule for other api- hosts: the first label minus api-, plus an underscore;
            // e.g. api-pr-12.example.com gives pr-12_. A bare api- label or a non-api host gives
            // the empty prefix.
            if (host.StartsWith("api-", StringComparison.OrdinalIgnoreCase))
            {
                var subdomain = host.Split('.')[0];
                if (subdomain.Length > "api-".Length)
                {
                    return subdomain.Substring("api-".Length) + "_";
                }
            }

            return string.Empty;
        }

        internal static string FindCookieValueByNameVariants<TCookie>(
            IEnumerable<TCookie> cookies,
            Func<TCookie, string> nameSelector,
            Func<TCookie, string> valueSelector,
            IEnumerable<string> candidateNames)
        {
            // With no path selector every cookie ranks 0, so for a repeated name the last
            // enumerated cookie wins.
            return FindCookieValueByNameVariants(cookies, nameSelector, valueSelector, null, candidateNames);
        }

        /// <summary>
        /// When multiple cookies share a name at different paths (e.g. SSO on /api/ vs host on /), prefer the most specific path.
        /// Ties keep the last enumerated value, matching typical jar iteration behavior.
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

            // Blank candidates are dropped and repeats removed while keeping order, since order
            // decides priority.
            var orderedCandidates = candidateNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (orderedCandidates.Length == 0)
            {
                return null;
            }

            // Keyed case-insensitively, so cookies whose names differ only in case compete for the
            // same slot.
            var cookieBestByName = new Dictionary<string, CookiePick>(StringComparer.OrdinalIgnoreCase);
            foreach (var cookie in cookies)
            {
                var name = nameSelector(cookie);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var value = valueSelector(cookie);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                var pathRank = CookiePathSpecificityRank(pathSelector != null ? pathSelector(cookie) : null);
                if (!cookieBestByName.TryGetValue(name, out var existing))
                {
                    cookieBestByName[name] = new CookiePick(value, pathRank);
                    continue;
                }

                // >= lets a later cookie of equal rank replace the earlier one, while a lower rank
                // cannot; e.g. a value at /api/ (rank 4) outlives a later one at / (rank 0).
                if (pathRank >= existing.PathSpecificityRank)
                {
                    cookieBestByName[name] = new CookiePick(value, pathRank);
                }
            }

            // Candidates are tried in their own order, not cookie order, so the first candidate
            // name holding a non-blank value decides the result; null if none match.
            return orderedCandidates
                .Select(candidateName => cookieBestByName.TryGetValue(candidateName, out var pick) ? pick.Value : null)
                .FirstOrDefault(value => value != null);
        }

        private static int CookiePathSpecificityRank(string path)
        {
            // Rank is the path length without trailing slashes: null, blank and / rank 0, and
            // /api/ ranks 4.
            if (string.IsNullOrWhiteSpace(path))
            {
                return 0;
            }

            var trimmed = path.TrimEnd('/');
            return trimmed.Length == 0 ? 0 : trimmed.Length;
        }
    }
}
