// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.MText), written for this project.
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Multi-line text. Its extents take each character as 0.6 of the height wide (no fonts here).
    public class MText : Entity
    {
        private Point3d _location;
        private string _contents = string.Empty;
        private double _textHeight = 1, _width, _rotation;
        private AttachmentPoint _attachment = AttachmentPoint.TopLeft;

        public Point3d Location { get => _location; set { AssertWriteEnabled(); _location = value; } }
        public string Contents { get => _contents; set { AssertWriteEnabled(); _contents = value ?? string.Empty; } }
        public double TextHeight { get => _textHeight; set { AssertWriteEnabled(); _textHeight = value; } }
        public double Width { get => _width; set { AssertWriteEnabled(); _width = value; } }
        public double Rotation { get => _rotation; set { AssertWriteEnabled(); _rotation = value; } }
        public AttachmentPoint Attachment { get => _attachment; set { AssertWriteEnabled(); _attachment = value; } }

        // The contents without formatting codes; "\P" is a new paragraph.
        public string Text => Regex.Replace(Regex.Replace(_contents, @"\\P", "\n"), @"\\[A-Za-z][^;\\]*;|[{}]", string.Empty);

        /// <summary>
        /// Rotation is ignored here, so the box is always axis-aligned; the host's extents follow
        /// the rotated text.
        /// </summary>
        internal override Extents3d? ComputeExtents()
        {
            var lines = Text.Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            double w = _width > 0 ? _width : longest * 0.6 * _textHeight;
            double h = lines.Length * _textHeight * 1.6;
            int a = (int)_attachment - 1;
            double left = -(a % 3) * w / 2, top = (a / 3) * h / 2;
            var min = new Point3d(_location.X + left, _location.Y + top - h, _location.Z);
            return new Extents3d(min, new Point3d(min.X + w, min.Y + h, _location.Z));
        }

        internal override void TransformCore(Matrix3d transform)
        {
            var dir = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(transform);
            double scale = Ocs.Scale(transform);
            _location = _location.TransformBy(transform);
            _textHeight *= scale;
            _width *= scale;
            _rotation = CurvePiece.Normalize(Math.Atan2(dir.Y, dir.X));
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["location"] = DrawingJson.WritePoint(_location);
            o["contents"] = _contents;
            o["textHeight"] = _textHeight;
            if (_width != 0) o["width"] = _width;
            if (_rotation != 0) o["rotation"] = _rotation;
            o["attachment"] = _attachment.ToString();
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _location = DrawingJson.ReadPoint(o["location"]);
            _contents = (string)o["contents"] ?? string.Empty;
            _textHeight = (double?)o["textHeight"] ?? 1;
            _width = (double?)o["width"] ?? 0;
            _rotation = (double?)o["rotation"] ?? 0;
            _attachment = o["attachment"] == null ? AttachmentPoint.TopLeft : (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), (string)o["attachment"]);
        }
    }
}
