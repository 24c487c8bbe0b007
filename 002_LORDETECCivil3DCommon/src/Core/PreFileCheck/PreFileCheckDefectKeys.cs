/*
 * Builds string keys that identify defects, formatting coordinates to three decimals in the
 * invariant culture so that the same defect always yields the same key text.
 */
using System.Globalization;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Canonical, order-insensitive key builder for dismissable defects. Sorts the
    /// two handles and the two rounded-endpoint strings with Ordinal before assembling the
    /// key.
    /// </summary>
    public static class PreFileCheckDefectKeys
    {
        public static string Overlap(string handleA, string handleB,
            double startX, double startY, double startZ,
            double endX, double endY, double endZ)
        {
            var a = handleA ?? string.Empty;
            var b = handleB ?? string.Empty;
            // After this swap, Overlap("2B","1A",...) and Overlap("1A","2B",...) produce the same
            // key. Null handles count as empty.
            if (string.CompareOrdinal(a, b) > 0) { var s = a; a = b; b = s; }
            var p1 = FormatPoint(startX, startY, startZ);
            var p2 = FormatPoint(endX, endY, endZ);
            if (string.CompareOrdinal(p1, p2) > 0) { var s = p1; p1 = p2; p2 = s; }
            return "overlap|" + a + "|" + b + "|" + p1 + "|" + p2;
        }

        public static string Generic(string ruleId, string handle, string errorType, double x, double y)
        {
            // Generic keeps its arguments in the given order, so Generic("r","AB","T",1.23456,2)
            // gives "r|AB|T|1.235|2.000". Points that round to the same three decimals share a
            // key.
            return (ruleId ?? string.Empty) + "|" + (handle ?? string.Empty) + "|" + (errorType ?? string.Empty) + "|" + x.ToString("F3", CultureInfo.InvariantCulture) + "|" + y.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static string FormatPoint(double x, double y, double z)
        {
            return x.ToString("F3", CultureInfo.InvariantCulture) + "," + y.ToString("F3", CultureInfo.InvariantCulture) + "," + z.ToString("F3", CultureInfo.InvariantCulture);
        }
    }
}
