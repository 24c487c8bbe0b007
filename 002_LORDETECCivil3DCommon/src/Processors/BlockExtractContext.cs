using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.Processors
{
    /// <summary>
    /// Block context active during a definition-edge or geometry walk.
    /// </summary>
    public sealed class BlockExtractContext
    {
        /// <summary>
        /// ObjectId of the top-level BlockReference.
        /// </summary>
        public ObjectId TopLevelBlockInsertObjectId { get; set; }

        /// <summary>
        /// ObjectId of the curve inside the block definition.
        /// </summary>
        public ObjectId DefinitionCurveObjectId { get; set; }

        /// <summary>
        /// Definition-to-world transformation matrix.
        /// </summary>
        public Matrix3d DefinitionToWorld { get; set; }
    }
}
