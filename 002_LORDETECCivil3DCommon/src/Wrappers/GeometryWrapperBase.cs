using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using System.Data.SqlTypes;
namespace LORDETEC.Civil3D.Common.Wrappers
{
    public class GeometryWrapperBase : INullable
    {
        protected GeometryWrapperBase(ObjectId objectId, string layerName)
        {
            ObjectId = objectId;
            LayerName = layerName;
        }

        public ObjectId ObjectId
        {
            get => _objectId;
            set => _objectId = value;
        }

        private int _index;
        protected string _layerName = string.Empty;
        protected ObjectId _objectId;

        public string LayerName
        {
            get => _layerName;
            set => _layerName = value;
        }

        public int Index
        {
            get => _index;
            set => _index = value;
        }

        public GeometryWrapperBase Instance => this;

        /// <summary>
        /// The geometry is usable: the opposite of <see cref="IsNull"/>.
        /// </summary>
        public bool IsValid => !IsNull;

        /// <summary>
        /// Only an edge can lie fully inside another; any other geometry never does.
        /// </summary>
        public virtual bool FullyEnclosed => false;

        /// <summary>
        /// Indicates whether this instance is considered a null geometry.
        /// A geometry is null when it has no valid ObjectId or, for an edge, has zero length.
        /// </summary>
        public bool IsNull
        {
            get
            {
                // An id that is erased, null or invalid makes the geometry null whatever its type.
                if (ObjectId.IsErased || ObjectId.IsNull || !ObjectId.IsValid)
                    return true;

                // If it's an EdgeWrapperBase, check length
                return this is EdgeWrapperBase edge && edge.Length == 0;
            }
        }
    }
}
