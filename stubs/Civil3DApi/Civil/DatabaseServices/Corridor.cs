// Stand-in for Autodesk.Civil.DatabaseServices.Corridor (the host's API), written for this project.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A corridor keeps what it was given: its baselines (alignment, profile, regions with their assembly and
    // stations, and the feature lines written for it in the drawing) and its surface definitions. Only a full
    // Civil 3D could regenerate a corridor; Rebuild here leaves it as it is.
    public class Corridor : Entity
    {
        public Corridor()
        {
            Baselines = new BaselineCollection();
            CorridorSurfaces = new CorridorSurfaceCollection(this);
        }

        public BaselineCollection Baselines { get; }
        public CorridorSurfaceCollection CorridorSurfaces { get; }

        public void Rebuild() => AssertWriteEnabled();

        internal void Changing() => AssertWriteEnabled();

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["baselines"] = new JArray(Baselines.Select(b => (object)b.Write()).ToArray());
            if (CorridorSurfaces.Count > 0) o["surfaces"] = new JArray(CorridorSurfaces.Select(s => (object)s.Write()).ToArray());
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            Baselines.Items.Clear();
            foreach (JObject b in (JArray)o["baselines"] ?? new JArray()) Baselines.Items.Add(Baseline.Read(this, b));
            CorridorSurfaces.Items.Clear();
            foreach (JObject s in (JArray)o["surfaces"] ?? new JArray()) CorridorSurfaces.Items.Add(CorridorSurface.Read(this, s));
        }
    }
}
