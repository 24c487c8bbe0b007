// Stand-in for Autodesk.Civil.DatabaseServices.ParcelSegment (the host's API), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A lot line of a site: a plan polyline (vertices with bulges) that the site's parcels share.
    public class ParcelSegment : Entity
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();
        private readonly List<double> _bulges = new List<double>();
        private long _site;

        public ParcelSegment() { }

        internal ObjectId SiteId => _site == 0 || Database == null ? ObjectId.Null : new ObjectId(Database, _site);

        // The segment's geometry as a new polyline that no drawing holds.
        public Curve BaseCurve
        {
            get
            {
                var polyline = new Polyline();
                for (int i = 0; i < _vertices.Count; i++) polyline.AddVertexAt(i, _vertices[i], _bulges[i], 0, 0);
                polyline.Layer = Layer;
                return polyline;
            }
        }

        internal override List<CurvePiece> GetPieces()
        {
            if (_vertices.Count < 2) return null;
            var pieces = new List<CurvePiece>();
            for (int i = 0; i + 1 < _vertices.Count; i++)
                pieces.Add(CurvePiece.FromBulge(new Point3d(_vertices[i].X, _vertices[i].Y, 0), new Point3d(_vertices[i + 1].X, _vertices[i + 1].Y, 0), _bulges[i], i, i + 1));
            return pieces;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_site != 0) o["site"] = DrawingJson.HandleText(_site);
            var vertices = new JArray();
            for (int i = 0; i < _vertices.Count; i++)
                vertices.Add(_bulges[i] == 0 ? new JArray(_vertices[i].X, _vertices[i].Y) : new JArray(_vertices[i].X, _vertices[i].Y, _bulges[i]));
            o["vertices"] = vertices;
        }

        // Each vertex is [x, y] or [x, y, bulge of the segment leaving it].
        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _site = DrawingJson.ReadHandle(o["site"]);
            _vertices.Clear();
            _bulges.Clear();
            foreach (JArray v in (JArray)o["vertices"] ?? new JArray())
            {
                _vertices.Add(new Point2d((double)v[0], (double)v[1]));
                _bulges.Add(v.Count > 2 ? (double)v[2] : 0);
            }
        }
    }
}
