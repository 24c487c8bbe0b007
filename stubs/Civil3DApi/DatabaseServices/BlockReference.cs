// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.BlockReference), written for this project.
using System;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // An insert of a block definition at a position, rotated about its normal and scaled uniformly.
    public class BlockReference : Entity
    {
        private Point3d _position;
        private long _block;
        /// <summary>
        /// The scale is one uniform factor here, used on all three axes in BlockTransform and
        /// multiplied by Ocs.Scale in TransformCore, whereas AutoCAD's block reference keeps
        /// separate x, y and z factors (ScaleFactors).
        /// </summary>
        private double _rotation, _scale = 1;
        private Vector3d _normal = Vector3d.ZAxis;

        public BlockReference() { }

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _position = position;
            _block = blockTableRecord.IsNull ? 0 : blockTableRecord.Handle.Value;
            _database = blockTableRecord.Database;
        }

        public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }
        public double Rotation { get => _rotation; set { AssertWriteEnabled(); _rotation = value; } }
        public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }

        public ObjectId BlockTableRecord
        {
            get => _block == 0 || _database == null ? ObjectId.Null : new ObjectId(_database, _block);
            set { AssertWriteEnabled(); _block = value.IsNull ? 0 : value.Handle.Value; }
        }

        public string Name => (BlockTableRecord.Resolve() as SymbolTableRecord)?.Name ?? string.Empty;

        // Definition coordinates (about the block's origin) to world.
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (BlockTableRecord.Resolve() as BlockTableRecord)?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(_position - Point3d.Origin)
                    * Matrix3d.PlaneToWorld(_normal)
                    * Matrix3d.Rotation(_rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(_scale, Point3d.Origin)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            if (!(BlockTableRecord.Resolve() is BlockTableRecord btr)) return;
            var transform = BlockTransform;
            foreach (ObjectId id in btr)
                if (id.Resolve() is Entity e) entitySet.Add(e.GetTransformedCopy(transform));
        }

        internal override Extents3d? ComputeExtents()
        {
            if (!(BlockTableRecord.Resolve() is BlockTableRecord btr)) return null;
            Extents3d? ext = null;
            var transform = BlockTransform;
            foreach (ObjectId id in btr)
            {
                if (!(id.Resolve() is Entity e) || !(e.Bounds is Extents3d b)) continue;
                b.TransformBy(transform);
                if (ext == null) ext = b; else { var x = ext.Value; x.AddExtents(b); ext = x; }
            }
            return ext;
        }

        internal override void TransformCore(Matrix3d transform)
        {
            var x = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(Matrix3d.PlaneToWorld(_normal)).TransformBy(transform);
            _position = _position.TransformBy(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
            _scale *= Ocs.Scale(transform);
            _rotation = Ocs.AngleOf(_normal, Point3d.Origin, Point3d.Origin + x);
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["position"] = DrawingJson.WritePoint(_position);
            o["block"] = DrawingJson.HandleText(_block);
            if (_rotation != 0) o["rotation"] = _rotation;
            if (_scale != 1) o["scale"] = _scale;
            if (!Ocs.IsWorldZ(_normal)) o["normal"] = DrawingJson.WriteVector(_normal);
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _position = DrawingJson.ReadPoint(o["position"]);
            _block = DrawingJson.ReadHandle(o["block"]);
            _rotation = (double?)o["rotation"] ?? 0;
            _scale = (double?)o["scale"] ?? 1;
            _normal = DrawingJson.ReadVector(o["normal"], Vector3d.ZAxis).GetNormal();
        }
    }
}
