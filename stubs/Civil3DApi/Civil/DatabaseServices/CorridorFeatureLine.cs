// Stand-in for Autodesk.Civil.DatabaseServices.CorridorFeatureLine (the host's API), written for this project.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A feature line that a corridor generated: its code and its points (as the drawing gave them).
    public sealed class CorridorFeatureLine
    {
        private readonly Corridor _corridor;

        internal CorridorFeatureLine(Corridor corridor, string codeName)
        {
            _corridor = corridor;
            CodeName = codeName ?? string.Empty;
        }

        public string CodeName { get; }
        public ObjectId CorridorId => _corridor.ObjectId;
        public FeatureLinePointCollection FeatureLinePoints { get; } = new FeatureLinePointCollection();

        internal JObject Write() => new JObject
        {
            ["code"] = CodeName,
            ["points"] = new JArray(FeatureLinePoints.Select(p => (object)new JArray(p.XYZ.X, p.XYZ.Y, p.XYZ.Z, p.Station, p.Offset)).ToArray()),
        };

        // Each point is [x, y, z] and optionally its station and offset.
        internal static CorridorFeatureLine Read(Corridor corridor, JObject o)
        {
            var line = new CorridorFeatureLine(corridor, (string)o["code"]);
            foreach (JArray p in (JArray)o["points"] ?? new JArray())
                line.FeatureLinePoints.Items.Add(new FeatureLinePoint(
                    new Autodesk.AutoCAD.Geometry.Point3d((double)p[0], (double)p[1], p.Count > 2 ? (double)p[2] : 0),
                    p.Count > 3 ? (double)p[3] : 0, p.Count > 4 ? (double)p[4] : 0));
            return line;
        }
    }
}
