// Stand-in for Autodesk.Civil.DatabaseServices.Alignment (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // An alignment keeps its name, description and style, and the fixed lines and arcs it was given, in order:
    // its path runs along them, and stations count from the reference station at the first entity's start.
    public class Alignment : Entity
    {
        internal readonly List<AlignmentEntity> EntityList = new List<AlignmentEntity>();
        private double _referenceStation;

        public Alignment() { }

        // A siteless alignment (the site is not kept) with no geometry yet, on the given layer.
        public static ObjectId Create(CivilDocument document, string alignmentName, ObjectId siteId, ObjectId layerId,
            ObjectId styleId, ObjectId labelSetId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var database = document.Database;
            if (string.IsNullOrWhiteSpace(alignmentName)) throw new ArgumentException("An alignment needs a name.", nameof(alignmentName));
            if (CivilDocument.Objects<Alignment>(database).Any(a => string.Equals(a.Name, alignmentName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("An alignment named '" + alignmentName + "' already exists.", nameof(alignmentName));
            var alignment = new Alignment();
            alignment.SetDatabaseDefaults(database);
            if (!layerId.IsNull) alignment.LayerId = layerId;
            alignment.Name = alignmentName;
            if (!styleId.IsNull) alignment.StyleId = styleId;
            return CivilDocument.AddEntity(database, alignment, ObjectId.Null);
        }

        public AlignmentEntityCollection Entities => new AlignmentEntityCollection(this);

        public double Length => EntityList.Sum(e => e.Piece.Length);

        public double ReferencePointStation
        {
            get => _referenceStation;
            set { AssertWriteEnabled(); _referenceStation = value; }
        }

        public double StartingStation => _referenceStation;

        internal void Changing() => AssertWriteEnabled();

        internal override List<CurvePiece> GetPieces()
        {
            if (EntityList.Count == 0) return null;
            return EntityList.Select((e, i) => e.Piece.Sub(0, 1, i, i + 1)).ToList();
        }

        // Each entity is its points: [start, end] for a line, [start, middle, end] for an arc.
        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_referenceStation != 0) o["referenceStation"] = _referenceStation;
            o["entities"] = new JArray(EntityList.Select(e => (object)new JArray(e.DefiningPoints().Select(p => (object)DrawingJson.WritePoint(p)).ToArray())).ToArray());
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _referenceStation = (double?)o["referenceStation"] ?? 0;
            EntityList.Clear();
            foreach (JArray e in (JArray)o["entities"] ?? new JArray())
            {
                var p = e.Select(DrawingJson.ReadPoint).ToList();
                var entity = p.Count == 3 ? (AlignmentEntity)new AlignmentArc(p[0], p[1], p[2]) : new AlignmentLine(p[0], p[1]);
                entity.EntityId = EntityList.Count + 1;
                EntityList.Add(entity);
            }
        }
    }
}
