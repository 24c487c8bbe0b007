/*
 * Turns a wall's type string, its BOW and TOW heights and a WallLabelTypes flag set into label
 * decisions. A type counts as stem when its lower-cased text contains "stem". Every other type,
 * null included, is read against the retaining flags. ResolveHeights supplies the BOW and TOW that
 * GetPointClassification compares a vertex Z against. GetOffset and GetAttachment place the label
 * from the same mirror index, and BuildLabelText joins the classification line with an optional
 * type line.
 */
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Label rules for stem and retaining walls: point classification (BOW/TOW/MID),
    /// colours, offsets, attachment and which labels to render.
    /// </summary>
    public sealed class WallLabelDomain
    {
        public const double BaseOffset = 3.0;
        public const double VerticalClearance = 1.5;
        public const double LeaderCircleRadius = 0.1;
        public const double TextHeight = 1.0;
        public const string BowLabel = "BOW";
        public const string TowLabel = "TOW";
        public const string MidLabel = "MID";
        public const string StemWallKeyword = "stem";
        public const string RetainingWallKeyword = "ret";
        public const short DefaultColorIndex = 1;
        public const short StemWallColorIndex = 6;
        public const short RetainingWallColorIndex = 2;
        /// <summary>
        /// Absolute Z band within which a height counts as equal to BOW or TOW.
        /// </summary>
        private const double Tolerance = 0.0001;

        /// <summary>
        /// BOW is tested first, so when BOW and TOW lie within the tolerance of each other a
        /// matching Z is labelled BOW. For example, z 100.00005 with bow 100 gives "BOW", while z
        /// 100.001 gives "MID" unless it matches TOW.
        /// </summary>
        public string GetPointClassification(double z, double bow, double tow)
        {
            if (Math.Abs(z - bow) < Tolerance) return BowLabel;
            if (Math.Abs(z - tow) < Tolerance) return TowLabel;
            return MidLabel;
        }

        /// <summary>
        /// Stem is tested before "ret", so a type containing both words gets colour 6 here, and
        /// null or a type with neither gets 1.
        /// </summary>
        public short GetWallColorIndex(string wallType)
        {
            string type = wallType == null ? string.Empty : wallType.ToLowerInvariant();
            if (type.Contains(StemWallKeyword)) return StemWallColorIndex;
            if (type.Contains(RetainingWallKeyword)) return RetainingWallColorIndex;
            return DefaultColorIndex;
        }

        /// <summary>
        /// The order is reversed from GetWallColorIndex, so a type containing both words gets label
        /// colour 2 while its wall gets 6.
        /// </summary>
        public short GetLabelColorIndex(string wallType)
        {
            string type = wallType == null ? string.Empty : wallType.ToLowerInvariant();
            if (type.Contains(RetainingWallKeyword)) return RetainingWallColorIndex;
            if (type.Contains(StemWallKeyword)) return StemWallColorIndex;
            return DefaultColorIndex;
        }

        /// <summary>
        /// Index 0 and any value outside 1 to 3 keep (3, 3); for example, 1 gives (-3, 3) and 3
        /// gives (-3, -3).
        /// </summary>
        public (double, double) GetOffset(int mirrorIndex)
        {
            double offsetX = BaseOffset;
            double offsetY = BaseOffset;
            switch (mirrorIndex)
            {
                case 1:
                    offsetX = -BaseOffset;
                    break;
                case 2:
                    offsetY = -BaseOffset;
                    break;
                case 3:
                    offsetX = -BaseOffset;
                    offsetY = -BaseOffset;
                    break;
            }
            return (offsetX, offsetY);
        }

        /// <summary>
        /// Uses the same cases as GetOffset, so an out-of-range index falls back to BottomLeft here
        /// and to (3, 3) there.
        /// </summary>
        public WallAttachment GetAttachment(int mirrorIndex)
        {
            switch (mirrorIndex)
            {
                case 1: return WallAttachment.BottomRight;
                case 2: return WallAttachment.TopLeft;
                case 3: return WallAttachment.TopRight;
                default: return WallAttachment.BottomLeft;
            }
        }

        public string BuildLabelText(string classification, double value, string wallType, WallLabelTypes labelTypes)
        {
            bool isStem = IsStem(wallType);
            bool showBow = isStem ? labelTypes.HasFlag(WallLabelTypes.StemBow) : labelTypes.HasFlag(WallLabelTypes.RetainingBow);
            bool showTow = isStem ? labelTypes.HasFlag(WallLabelTypes.StemTow) : labelTypes.HasFlag(WallLabelTypes.RetainingTow);
            bool showMid = isStem ? labelTypes.HasFlag(WallLabelTypes.StemMid) : labelTypes.HasFlag(WallLabelTypes.RetainingMid);

            // The value line appears when any of the group's three point flags is set, whatever
            // the classification. "0.###" rounds to three decimals, so 12.34567 gives "BOW =
            // 12.346".
            string text = showBow | showTow | showMid ? classification + " = " + value.ToString("0.###") : string.Empty;
            if (ShouldIncludeWallType(wallType, labelTypes))
            {
                // Capitalises only the first letter, so "RETAINING WALL" becomes "Retaining wall";
                // a blank type leaves "Type: " with no name.
                string typeName = !string.IsNullOrWhiteSpace(wallType)
                    ? char.ToUpper(wallType[0]) + wallType.Substring(1).ToLowerInvariant()
                    : "";
                text = text + (text.Length > 0 ? "\n" : "") + "Type: " + typeName;
            }
            return text;
        }

        /// <summary>Uses the given BOW/TOW unless either is non-positive, in which
        /// case the lowest and highest Z of <paramref name="points"/> are used. The
        /// flag is true when the BOW lies above <paramref name="previousTow"/>.</summary>
        public (double, double, bool) ResolveHeights(double jsonBow, double jsonTow, List<List<double>> points, double? previousTow)
        {
            double bow = jsonBow;
            double tow = jsonTow;
            // Both heights are replaced even when only one is non-positive, and each point needs a
            // Z at index 2. For example, bow 0 and tow 105 with Z values 98 and 104 yield (98,
            // 104).
            if ((bow <= 0 || tow <= 0) && points != null && points.Count > 0)
            {
                double minZ = double.MaxValue;
                double maxZ = double.MinValue;
                foreach (var point in points)
                {
                    double z = point[2];
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                }
                bow = minZ;
                tow = maxZ;
            }
            // False whenever no previous TOW is given.
            bool abovePreviousTow = previousTow.HasValue && bow > previousTow.Value;
            return (bow, tow, abovePreviousTow);
        }

        public bool ShouldRenderBow(string wallType, WallLabelTypes labelTypes)
        {
            if (IsStem(wallType))
            {
                // BOW also renders when the type flag is the group's only label flag, and
                // BuildLabelText then gives that label just the "Type: ..." line.
                return labelTypes.HasFlag(WallLabelTypes.StemBow) ||
                       (!labelTypes.HasFlag(WallLabelTypes.StemTow) && !labelTypes.HasFlag(WallLabelTypes.StemMid) &&
                        labelTypes.HasFlag(WallLabelTypes.StemWallType));
            }
            return labelTypes.HasFlag(WallLabelTypes.RetainingBow) ||
                   (!labelTypes.HasFlag(WallLabelTypes.RetainingTow) && !labelTypes.HasFlag(WallLabelTypes.RetainingMid) &&
                    labelTypes.HasFlag(WallLabelTypes.RetainingWallType));
        }

        public bool ShouldRenderTow(string wallType, WallLabelTypes labelTypes)
        {
            return IsStem(wallType)
                ? labelTypes.HasFlag(WallLabelTypes.StemTow)
                : labelTypes.HasFlag(WallLabelTypes.RetainingTow);
        }

        public bool ShouldRenderMid(string wallType, WallLabelTypes labelTypes)
        {
            return IsStem(wallType)
                ? labelTypes.HasFlag(WallLabelTypes.StemMid)
                : labelTypes.HasFlag(WallLabelTypes.RetainingMid);
        }

        public bool ShouldIncludeWallType(string wallType, WallLabelTypes labelTypes)
        {
            return IsStem(wallType)
                ? labelTypes.HasFlag(WallLabelTypes.StemWallType)
                : labelTypes.HasFlag(WallLabelTypes.RetainingWallType);
        }

        /// <summary>
        /// True when any bit of the group's mask is set in labelTypes.
        /// </summary>
        public bool ShouldRenderWall(string wallType, WallLabelTypes labelTypes)
        {
            return IsStem(wallType)
                ? (labelTypes & WallLabelTypes.AllStem) != 0
                : (labelTypes & WallLabelTypes.AllRetaining) != 0;
        }

        private static bool IsStem(string wallType) =>
            wallType?.ToLowerInvariant().Contains(StemWallKeyword) ?? false;
    }
}
