using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Event arguments for label deletion
    /// </summary>
    public class LabelDeletedEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the deleted label
        /// </summary>
        public ObjectId LabelId { get; set; }

        /// <summary>
        /// The ID of the edge the label was associated with
        /// </summary>
        public ObjectId EdgeId { get; set; }

        /// <summary>
        /// The type of attribute the label represents
        /// </summary>
        public ProcessType AttributeType { get; set; }

        /// <summary>
        /// The ID of the associated edge
        /// </summary>
        public ObjectId AssociatedEdgeId { get; set; }
    }

    /// <summary>
    /// Event arguments for label restoration
    /// </summary>
    public class LabelRestoredEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the restored label
        /// </summary>
        public ObjectId LabelId { get; set; }

        /// <summary>
        /// The ID of the edge the label is associated with
        /// </summary>
        public ObjectId EdgeId { get; set; }

        /// <summary>
        /// The type of attribute the label represents
        /// </summary>
        public ProcessType AttributeType { get; set; }

        /// <summary>
        /// The ID of the associated edge
        /// </summary>
        public ObjectId AssociatedEdgeId { get; set; }
    }
}
