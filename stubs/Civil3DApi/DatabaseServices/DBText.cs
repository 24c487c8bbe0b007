// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DBText), written for this project.
using System;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Single-line text. Its extents take each character as 0.6 of the height wide (no fonts here).
    public class DBText : Entity
    {
        private Point3d _position;
        private string _text = string.Empty;
        /// <summary>
        /// The width factor has no property in this stub, so only reading a file changes it; the
        /// host's DBText exposes and sets it through WidthFactor.
        /// </summary>
        private double _height = 1, _rotation, _widthFactor = 1;

        public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }
        public string TextString { get => _text; set { AssertWriteEnabled(); _text = value ?? string.Empty; } }
        public double Height { get => _height; set { AssertWriteEnabled(); _height = value; } }
        public double Rotation { get => _rotation; set { AssertWriteEnabled(); _rotation = value; } }

        internal override Extents3d? ComputeExtents()
        {
            double w = _text.Length * 0.6 * _height * _widthFactor;
            var ext = new Extents3d(_position, _position);
            var dir = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0);
            var up = new Vector3d(-Math.Sin(_rotation), Math.Cos(_rotation), 0);
            ext.AddPoint(_position + dir * w);
            ext.AddPoint(_position + up * _height);
            ext.AddPoint(_position + dir * w + up * _height);
            return ext;
        }

        internal override void TransformCore(Matrix3d transform)
        {
            var dir = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(transform);
            _position = _position.TransformBy(transform);
            _height *= Ocs.Scale(transform);
            _rotation = CurvePiece.Normalize(Math.Atan2(dir.Y, dir.X));
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["position"] = DrawingJson.WritePoint(_position);
            o["text"] = _text;
            o["height"] = _height;
            if (_rotation != 0) o["rotation"] = _rotation;
            if (_widthFactor != 1) o["widthFactor"] = _widthFactor;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _position = DrawingJson.ReadPoint(o["position"]);
            _text = (string)o["text"] ?? string.Empty;
            _height = (double?)o["height"] ?? 1;
            _rotation = (double?)o["rotation"] ?? 0;
            _widthFactor = (double?)o["widthFactor"] ?? 1;
        }
    }
}
