/*
 * Turns loosely typed polygon data into lists of 2D points, one list per ring. GetRings first
 * converts the stored object to a JArray, then decides whether it holds several rings or a single
 * ring, and parses each point from either an [x, y] array or an object with x/X and y/Y keys.
 * Conversion takes a JArray as is, parses strings, converts enumerables, and as a last resort
 * round-trips other objects through JSON serialization. Unreadable points are skipped, rings with
 * no readable points are dropped, and input that cannot be converted yields an empty list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    internal sealed class JArrayRingSource : IRingSource
    {
        /// <summary>
        /// Kept unparsed; every GetRings call converts and parses it again.
        /// </summary>
        private readonly object _lotSetPolygonData;

        public JArrayRingSource(object lotSetPolygonData)
        {
            _lotSetPolygonData = lotSetPolygonData;
        }

        public IReadOnlyList<IReadOnlyList<Point2dDto>> GetRings()
        {
            var rings = new List<IReadOnlyList<Point2dDto>>();
            var root = NormalizeToJArray(_lotSetPolygonData);
            // Null or empty input returns an empty list, not null.
            if (root == null || root.Count == 0) return rings;
            // For example, [[[0,0],[1,0],[1,1]],[[5,5],[6,5],[6,6]]] is treated as two rings,
            // while [[0,0],[1,0],[1,1]] is one ring.
            bool multiRing = IsMultiRingContainer(root);
            var result = new List<IReadOnlyList<Point2dDto>>();
            if (multiRing)
            {
                foreach (var ringToken in root)
                {
                    var pts = ParseRingToken(ringToken);
                    // A ring with no readable points, such as [[1],[2]], where each point has only
                    // one value, is dropped here.
                    if (pts.Count > 0) result.Add(pts);
                }
            }
            else
            {
                // For example, [[0,0],[10,0],[10,5]] gives one ring of three points.
                var pts = ParseRing(root);
                if (pts.Count > 0) result.Add(pts);
            }
            return result;
        }

        /// <summary>
        /// True only when the first element is an array whose first element is itself an array of
        /// at least two values, as in [[[x, y], ...], ...], or an object point, as in
        /// [[{x, y}, ...], ...]. A single ring like [[x, y], ...] fails the last test because its
        /// first point holds numbers, not arrays.
        /// </summary>
        private static bool IsMultiRingContainer(JArray jArray)
        {
            if (jArray.Count == 0) return false;
            if (jArray[0] is not JArray firstRing || firstRing.Count == 0) return false;
            return (firstRing[0] is JArray firstPoint && firstPoint.Count >= 2) || firstRing[0] is JObject;
        }

        private static List<Point2dDto> ParseRingToken(JToken ringToken)
        {
            // A non-array ring entry, such as a bare number, gives an empty list, which GetRings
            // then drops.
            if (ringToken is JArray ringArray) return ParseRing(ringArray);
            return new List<Point2dDto>();
        }

        private static List<Point2dDto> ParseRing(JArray ringData)
        {
            var pts = new List<Point2dDto>();
            if (ringData == null) return pts;
            foreach (var ptToken in ringData)
            {
                if (TryReadPoint(ptToken, out double x, out double y))
                    pts.Add(new Point2dDto(x, y));
            }
            return pts;
        }

        private static bool TryReadPoint(JToken ptToken, out double x, out double y)
        {
            x = 0; y = 0;
            // Values after the second, such as a z in [x, y, z], are ignored.
            if (ptToken is JArray pt && pt.Count >= 2)
            {
                x = pt[0].Value<double>(); y = pt[1].Value<double>(); return true;
            }
            if (ptToken is JObject obj)
            {
                // When both cases are present, the lowercase key wins.
                var xToken = obj["x"] ?? obj["X"];
                var yToken = obj["y"] ?? obj["Y"];
                if (xToken != null && yToken != null)
                {
                    x = xToken.Value<double>(); y = yToken.Value<double>(); return true;
                }
            }
            return false;
        }

        private static JArray NormalizeToJArray(object data)
        {
            if (data == null) return null;
            if (data is JArray jArr) return jArr;
            if (data is JToken token && token.Type == JTokenType.Array) return (JArray)token;
            if (data is string s)
            {
                s = s.Trim();
                if (s.Length == 0) return null;
                // Malformed text gives null, which GetRings treats as no rings.
                try { return JArray.Parse(s); } catch (JsonReaderException) { return null; }
            }
            if (data is IEnumerable && data is not string)
            {
                // If conversion fails, control falls through to the serialization round-trip
                // below.
                try { return JArray.FromObject(data); } catch (JsonException) { }
            }
            // A value that serializes to something other than a JSON array fails to parse, and
            // null is returned.
            try { return JArray.Parse(JsonConvert.SerializeObject(data)); }
            catch (JsonException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (FormatException) { return null; }
        }
    }
}
