// Stand-in for Autodesk.Civil.DatabaseServices.Profile (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A profile keeps its name, description and style, its alignment and its PVIs (station, elevation and the
    // length of a symmetric parabola centred on it, 0 for none). Elevations run along the tangents between PVIs
    // and along the parabolas.
    public class Profile : Entity
    {
        internal readonly List<ProfilePVI> PviList = new List<ProfilePVI>();
        private long _alignment;

        public Profile() { }

        // A layout profile with no PVIs yet, on the alignment's layer unless a layer is given.
        public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var alignment = alignmentId.Resolve() as Alignment ?? throw new ArgumentException("The id is not an alignment.", nameof(alignmentId));
            var database = alignment.Database;
            var profile = new Profile();
            profile.SetDatabaseDefaults(database);
            profile.LayerId = layerId.IsNull ? alignment.LayerId : layerId;
            profile.Name = profileName ?? string.Empty;
            profile._alignment = alignmentId.Handle.Value;
            if (!styleId.IsNull) profile.StyleId = styleId;
            return Autodesk.Civil.ApplicationServices.CivilDocument.AddEntity(database, profile, ObjectId.Null);
        }

        public ObjectId AlignmentId => _alignment == 0 || Database == null ? ObjectId.Null : new ObjectId(Database, _alignment);
        public ProfilePVICollection PVIs => new ProfilePVICollection(this);

        public double ElevationAt(double station)
        {
            var pvis = PviList;
            if (pvis.Count < 2 || station < pvis[0].Station - 1e-8 || station > pvis[pvis.Count - 1].Station + 1e-8)
                throw new ArgumentException("The station " + station + " is outside the profile '" + Name + "'.", nameof(station));
            for (int k = 1; k + 1 < pvis.Count; k++)
            {
                double half = pvis[k].CurveLength / 2;
                if (half <= 0 || station < pvis[k].Station - half || station > pvis[k].Station + half) continue;
                double gIn = Grade(pvis[k - 1], pvis[k]), gOut = Grade(pvis[k], pvis[k + 1]);
                double x = station - (pvis[k].Station - half);
                return pvis[k].Elevation - gIn * half + gIn * x + (gOut - gIn) / (4 * half) * x * x;
            }
            int i = 0;
            while (i + 2 < pvis.Count && station > pvis[i + 1].Station) i++;
            return pvis[i].Elevation + Grade(pvis[i], pvis[i + 1]) * (station - pvis[i].Station);
        }

        private static double Grade(ProfilePVI a, ProfilePVI b) => (b.Elevation - a.Elevation) / (b.Station - a.Station);

        internal void Changing() => AssertWriteEnabled();

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_alignment != 0) o["alignment"] = DrawingJson.HandleText(_alignment);
            if (PviList.Count > 0)
                o["pvis"] = new JArray(PviList.Select(p => (object)(p.CurveLength > 0 ? new JArray(p.Station, p.Elevation, p.CurveLength) : new JArray(p.Station, p.Elevation))).ToArray());
        }

        // Each PVI is [station, elevation] or [station, elevation, parabola length].
        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _alignment = DrawingJson.ReadHandle(o["alignment"]);
            PviList.Clear();
            foreach (JArray p in (JArray)o["pvis"] ?? new JArray())
                PviList.Add(new ProfilePVI((double)p[0], (double)p[1], p.Count > 2 ? (double)p[2] : 0));
        }
    }
}
