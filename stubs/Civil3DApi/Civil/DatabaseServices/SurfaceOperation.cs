// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceOperation (the host's API), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // One step of a TIN surface's definition; the surface is rebuilt from its steps in order.
    public abstract class SurfaceOperation
    {
        internal abstract string Kind { get; }

        // The data points this step adds to the surface.
        internal virtual IEnumerable<Point3d> DataPoints => new Point3d[0];

        internal abstract void Write(JObject o);

        internal static JArray WritePoints(IEnumerable<Point3d> points)
        {
            var a = new JArray();
            foreach (var p in points) a.Add(new JArray(p.X, p.Y, p.Z));
            return a;
        }

        internal static List<Point3d> ReadPoints(JToken token)
        {
            var list = new List<Point3d>();
            if (token is JArray a)
                foreach (JArray p in a) list.Add(new Point3d((double)p[0], (double)p[1], p.Count > 2 ? (double)p[2] : 0));
            return list;
        }

        internal static SurfaceOperation Read(JObject o)
        {
            switch ((string)o["op"])
            {
                case "addPoints": return new SurfaceOperationAddTinVertices(ReadPoints(o["points"]));
                case "addBreaklines": return SurfaceOperationAddBreakline.ReadFrom(o);
                case "addBoundaries": return SurfaceOperationAddBoundary.ReadFrom(o);
                case "pasteSurface": return new SurfaceOperationPasteSurface((string)o["name"], ReadPoints(o["points"]));
                default: return null;
            }
        }
    }
}
