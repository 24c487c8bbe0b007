// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceLabel (the host's API), written for this project.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A label on a surface: it sits at a plan point and reads the surface's elevation there when it
    // is made (the host keeps it live; here the value is taken once).
    public abstract class SurfaceLabel : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        private long _surface;
        private long _style;
        private long _markerStyle;
        private Point3d _location;

        public ObjectId StyleId => Database == null || _style == 0 ? ObjectId.Null : new ObjectId(Database, _style);

        // Makes the label in model space; throws when the point is off the surface.
        private protected static ObjectId Create(SurfaceLabel label, ObjectId surfaceId, Point2d location, ObjectId styleId, ObjectId markerStyleId)
        {
            var surface = surfaceId.Resolve() as TinSurface ?? throw new ArgumentException("The id is not a TIN surface.", nameof(surfaceId));
            double z = surface.FindElevationAtXY(location.X, location.Y);
            label._surface = surfaceId.Handle.Value;
            label._style = styleId.IsNull ? 0 : styleId.Handle.Value;
            label._markerStyle = markerStyleId.IsNull ? 0 : markerStyleId.Handle.Value;
            label._location = new Point3d(location.X, location.Y, z);
            label.SetDatabaseDefaults(surfaceId.Database);
            return CivilDocument.AddEntity(surfaceId.Database, label, ObjectId.Null);
        }

        internal override Extents3d? ComputeExtents() => new Extents3d(_location, _location);

        internal override void TransformCore(Matrix3d transform) => _location = _location.TransformBy(transform);

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["surface"] = _surface;
            o["style"] = _style;
            o["markerStyle"] = _markerStyle;
            o["location"] = DrawingJson.WritePoint(_location);
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _surface = (long?)o["surface"] ?? 0;
            _style = (long?)o["style"] ?? 0;
            _markerStyle = (long?)o["markerStyle"] ?? 0;
            _location = DrawingJson.ReadPoint(o["location"]);
        }
    }
}
