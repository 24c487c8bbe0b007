using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    ///     Pure JSON parsing for property-line remediation reports (no AutoCAD aggregate APIs).
    /// </summary>
    internal static class PropertyLineRemediationJsonParser
    {
        /// <summary>
        ///     Parses <c>SurfaceHandleIdByLayer</c> JSON into a case-insensitive map (layer name → TIN handle id string).
        /// </summary>
        public static Dictionary<string, string> ParseSurfaceHandleIdMap(JToken token)
        {
            // Keys compare case-insensitively, so layer names that differ only in case fold into
            // one entry and the last one read wins.
            Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
            {
                return map;
            }

            // An array or bare value is not a layer map; it yields an empty map rather than an
            // error.
            if (token is not JObject jObject)
            {
                return map;
            }

            foreach (JProperty? property in jObject.Properties()
                         .Where(property => !string.IsNullOrWhiteSpace(property.Name)))
            {
                // A non-string value that cannot convert makes ToObject throw; callers going
                // through the metadata path catch it as a JSON or argument error.
                string? raw = property.Value?.ToObject<string>()?.Trim();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    // Keys are trimmed here, so " Road " and "road" land on the same entry.
                    map[property.Name.Trim()] = raw;
                }
            }

            return map;
        }

        /// <summary>
        ///     Reads a metadata entry that is already a <see cref="JToken" /> or any object convertible to one; returns an
        ///     empty map when the entry is missing or cannot be parsed.
        /// </summary>
        public static Dictionary<string, string> ParseSurfaceHandleIdFromMetadata(
            Dictionary<string, object> metadata,
            string metadataKey)
        {
            if (metadata == null || !metadata.TryGetValue(metadataKey, out object value) || value == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                // A value already held as a JToken is used as is; anything else is serialized
                // through JToken.FromObject first.
                JToken token = value as JToken ?? JToken.FromObject(value);
                return ParseSurfaceHandleIdMap(token);
            }
            catch (JsonException)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
