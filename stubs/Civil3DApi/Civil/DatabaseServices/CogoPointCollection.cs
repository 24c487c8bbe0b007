// Stand-in for Autodesk.Civil.DatabaseServices.CogoPointCollection (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices
{
    // The drawing's COGO points, numbered from one past the highest number in use.
    public sealed class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal CogoPointCollection(Database database) { _database = database; }

        private List<CogoPoint> Points => CivilDocument.Objects<CogoPoint>(_database).ToList();

        public int Count => Points.Count;

        public ObjectId Add(Point3d location, bool useNextPointNumberSetting) => Add(location, string.Empty, useNextPointNumberSetting);

        /// <summary>
        /// Ignores useNextPointNumberSetting and always numbers one past the highest in use (1 when
        /// there are none); Civil 3D follows the drawing's point settings.
        /// </summary>
        public ObjectId Add(Point3d location, string description, bool useNextPointNumberSetting)
        {
            var points = Points;
            var point = new CogoPoint();
            point.SetDatabaseDefaults(_database);
            point.Location = location;
            point.RawDescription = description;
            point.PointNumber = points.Count == 0 ? 1 : points.Max(p => p.PointNumber) + 1;
            return CivilDocument.AddEntity(_database, point, ObjectId.Null);
        }

        /// <summary>
        /// Ignores its last two flags as well.
        /// </summary>
        public ObjectIdCollection Add(Point3dCollection locations, string description, bool useNextPointNumberSetting,
            bool matchOnDescription, bool useExistingPointNumber)
        {
            var ids = new ObjectIdCollection();
            foreach (Point3d location in locations) ids.Add(Add(location, description, useNextPointNumberSetting));
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Points.Select(p => p.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
