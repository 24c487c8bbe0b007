// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceOperationAddBreakline (the host's API), written for this project.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A group of standard breaklines, each kept as the points it put into the surface.
    public sealed class SurfaceOperationAddBreakline : SurfaceOperation
    {
        internal SurfaceOperationAddBreakline(string description, List<List<Point3d>> lines)
        {
            Description = description ?? string.Empty;
            Lines = lines;
        }

        public string Description { get; }
        internal List<List<Point3d>> Lines { get; }

        internal override string Kind => "addBreaklines";
        internal override IEnumerable<Point3d> DataPoints => Lines.SelectMany(l => l);

        internal override void Write(JObject o)
        {
            if (Description.Length > 0) o["description"] = Description;
            o["lines"] = new JArray(Lines.Select(l => (object)WritePoints(l)).ToArray());
        }

        internal static SurfaceOperationAddBreakline ReadFrom(JObject o) =>
            new SurfaceOperationAddBreakline((string)o["description"],
                ((JArray)o["lines"] ?? new JArray()).Select(ReadPoints).ToList());
    }
}
