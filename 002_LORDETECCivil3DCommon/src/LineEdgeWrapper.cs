/*
 * Line-type edge that adds nothing to EdgeWrapperBase; both constructors pass their arguments
 * straight to the matching base constructors.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common
{
    public class LineEdgeWrapper : EdgeWrapperBase
    {
        public LineEdgeWrapper(Curve curve, bool flatten, string jsonLayerName)
        : base(curve, flatten, jsonLayerName) { }
        public LineEdgeWrapper(NodeWrapper nodeA, NodeWrapper nodeB, ObjectId objectId, string layerName, string jsonLayerName, string codeName)
        : base(nodeA, nodeB, objectId, layerName, jsonLayerName, codeName) { }
    }
}
