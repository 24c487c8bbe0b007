using Autodesk.AutoCAD.Colors;

namespace LORDETEC.Civil3D.Common
{
    public enum WallAttachment
    {
        BottomLeft,
        BottomRight,
        TopLeft,
        TopRight
    }

    /// <summary>
    /// Flags for which wall line types to include.
    /// Use None for random/generic walls.
    /// </summary>
    [System.Flags]
    public enum WallLabelTypes
    {
        None = 0,

        /// <summary>
        /// Bits 0–3 are retaining-wall lines and bits 4–7 are stem-wall lines.
        /// </summary>
        RetainingBow = 1 << 0,
        RetainingTow = 1 << 1,
        RetainingMid = 1 << 2,
        RetainingWallType = 1 << 3,

        StemBow = 1 << 4,
        StemTow = 1 << 5,
        StemMid = 1 << 6,
        StemWallType = 1 << 7,

        AllRetaining = RetainingBow | RetainingTow | RetainingMid | RetainingWallType,
        AllStem = StemBow | StemTow | StemMid | StemWallType,

        /// <summary>
        /// All eight bits set, 255.
        /// </summary>
        All = AllRetaining | AllStem
    }
}
