// Stand-in for Autodesk.Civil.DatabaseServices.CorridorCollection (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class CorridorCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal CorridorCollection(Database database) { _database = database; }

        private List<Corridor> Corridors => CivilDocument.Objects<Corridor>(_database).ToList();

        public int Count => Corridors.Count;
        public ObjectId this[int index] => Corridors[index].ObjectId;
        public ObjectId this[string name] =>
            Corridors.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;

        // A corridor with one baseline along the alignment and profile, and one region using the assembly.
        public ObjectId Add(string corridorName, string baselineName, ObjectId alignmentId, ObjectId profileId,
            string baselineRegionName, ObjectId assemblyId)
        {
            if (!(alignmentId.Resolve() is Alignment)) throw new ArgumentException("The id is not an alignment.", nameof(alignmentId));
            if (!(profileId.Resolve() is Profile)) throw new ArgumentException("The id is not a profile.", nameof(profileId));
            if (assemblyId.IsNull || assemblyId.Resolve() == null) throw new ArgumentException("The assembly id is not valid.", nameof(assemblyId));
            var corridor = new Corridor();
            corridor.SetDatabaseDefaults(_database);
            corridor.Name = corridorName ?? string.Empty;
            var id = CivilDocument.AddEntity(_database, corridor, ObjectId.Null);
            var baseline = new Baseline(corridor, baselineName, alignmentId.Handle.Value, profileId.Handle.Value);
            baseline.BaselineRegions.Items.Add(new BaselineRegion(corridor, baselineRegionName, assemblyId.Handle.Value));
            corridor.Baselines.Items.Add(baseline);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Corridors.Select(c => c.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
