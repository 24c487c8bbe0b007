// Stand-in for Autodesk.Civil.DatabaseServices.BaselineRegion (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A region of a baseline: its assembly and the extra stations it was given (station and description).
    public sealed class BaselineRegion
    {
        private readonly Corridor _corridor;
        private readonly long _assembly;
        private readonly List<(double Station, string Description)> _stations = new List<(double, string)>();

        internal BaselineRegion(Corridor corridor, string name, long assembly)
        {
            _corridor = corridor;
            Name = name ?? string.Empty;
            _assembly = assembly;
        }

        public string Name { get; }
        public ObjectId AssemblyId => _assembly == 0 || _corridor.Database == null ? ObjectId.Null : new ObjectId(_corridor.Database, _assembly);

        public void AddStation(double station, string description)
        {
            if (double.IsNaN(station) || double.IsInfinity(station)) throw new ArgumentException("The station is not a number.", nameof(station));
            if (_stations.Any(s => Math.Abs(s.Station - station) < 1e-8)) throw new ArgumentException("The station " + station + " is already in the region.");
            _corridor.Changing();
            _stations.Add((station, description ?? string.Empty));
            _stations.Sort((a, b) => a.Station.CompareTo(b.Station));
        }

        public void ClearAdditionalStations()
        {
            _corridor.Changing();
            _stations.Clear();
        }

        internal JObject Write()
        {
            var o = new JObject { ["name"] = Name };
            if (_assembly != 0) o["assembly"] = DrawingJson.HandleText(_assembly);
            if (_stations.Count > 0) o["stations"] = new JArray(_stations.Select(s => (object)new JArray(s.Station, s.Description)).ToArray());
            return o;
        }

        internal static BaselineRegion Read(Corridor corridor, JObject o)
        {
            var region = new BaselineRegion(corridor, (string)o["name"], DrawingJson.ReadHandle(o["assembly"]));
            foreach (JArray s in (JArray)o["stations"] ?? new JArray()) region._stations.Add(((double)s[0], s.Count > 1 ? (string)s[1] : string.Empty));
            return region;
        }
    }
}
