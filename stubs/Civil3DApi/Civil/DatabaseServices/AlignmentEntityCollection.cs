// Stand-in for Autodesk.Civil.DatabaseServices.AlignmentEntityCollection (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // The lines and arcs of an alignment in path order. A new entity goes right after the previous entity named
    // by its id (0: at the start of the path).
    public sealed class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly Alignment _alignment;

        internal AlignmentEntityCollection(Alignment alignment) { _alignment = alignment; }

        public int Count => _alignment.EntityList.Count;
        public int LastEntity => Count == 0 ? 0 : _alignment.EntityList[Count - 1].EntityId;

        public AlignmentLine AddFixedLine(int previousEntityId, Point3d startPoint, Point3d endPoint) =>
            Add(previousEntityId, new AlignmentLine(startPoint, endPoint));

        public AlignmentArc AddFixedCurve(int previousEntityId, Point3d startPoint, Point3d middlePoint, Point3d endPoint) =>
            Add(previousEntityId, new AlignmentArc(startPoint, middlePoint, endPoint));

        private T Add<T>(int previousEntityId, T entity) where T : AlignmentEntity
        {
            var list = _alignment.EntityList;
            int at = previousEntityId == 0 ? 0 : list.FindIndex(e => e.EntityId == previousEntityId) + 1;
            if (at == 0 && previousEntityId != 0) throw new ArgumentException("The alignment has no entity " + previousEntityId + ".", nameof(previousEntityId));
            _alignment.Changing();
            entity.EntityId = list.Count == 0 ? 1 : list.Max(e => e.EntityId) + 1;
            list.Insert(at, entity);
            return entity;
        }

        public IEnumerator<AlignmentEntity> GetEnumerator() => _alignment.EntityList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
