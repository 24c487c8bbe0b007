// Stand-in for Autodesk.Civil.DatabaseServices.Baseline (the host's API), written for this project.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class Baseline
    {
        private readonly Corridor _corridor;
        private readonly long _alignment, _profile;

        internal Baseline(Corridor corridor, string name, long alignment, long profile)
        {
            _corridor = corridor;
            Name = name ?? string.Empty;
            _alignment = alignment;
            _profile = profile;
            BaselineRegions = new BaselineRegionCollection();
            MainBaselineFeatureLines = new BaselineFeatureLines();
        }

        public string Name { get; }
        public ObjectId AlignmentId => Id(_alignment);
        public ObjectId ProfileId => Id(_profile);
        public BaselineRegionCollection BaselineRegions { get; }
        public BaselineFeatureLines MainBaselineFeatureLines { get; }

        private ObjectId Id(long handle) => handle == 0 || _corridor.Database == null ? ObjectId.Null : new ObjectId(_corridor.Database, handle);

        internal JObject Write()
        {
            var o = new JObject { ["name"] = Name };
            if (_alignment != 0) o["alignment"] = DrawingJson.HandleText(_alignment);
            if (_profile != 0) o["profile"] = DrawingJson.HandleText(_profile);
            o["regions"] = new JArray(BaselineRegions.Select(r => (object)r.Write()).ToArray());
            if (MainBaselineFeatureLines.FeatureLineCollectionMap.Count > 0)
                o["featureLines"] = new JArray(MainBaselineFeatureLines.FeatureLineCollectionMap.SelectMany(c => c).Select(f => (object)f.Write()).ToArray());
            return o;
        }

        // Feature lines are grouped by code, one collection a code, in the order the codes first appear.
        internal static Baseline Read(Corridor corridor, JObject o)
        {
            var baseline = new Baseline(corridor, (string)o["name"], DrawingJson.ReadHandle(o["alignment"]), DrawingJson.ReadHandle(o["profile"]));
            foreach (JObject r in (JArray)o["regions"] ?? new JArray()) baseline.BaselineRegions.Items.Add(BaselineRegion.Read(corridor, r));
            foreach (var group in ((JArray)o["featureLines"] ?? new JArray()).OfType<JObject>()
                .Select(f => CorridorFeatureLine.Read(corridor, f)).GroupBy(f => f.CodeName))
            {
                var collection = new FeatureLineCollection();
                collection.Items.AddRange(group);
                baseline.MainBaselineFeatureLines.FeatureLineCollectionMap.Items.Add(collection);
            }
            return baseline;
        }
    }
}
