// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord), written for this project.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Holds the entities it owns, in the order they were appended.
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal readonly List<long> _entities = new List<long>();
        private Point3d _origin;
        private string _pathName = string.Empty;
        private string _comments = string.Empty;
        private Database _xrefDatabase;

        public bool IsLayout => Name.StartsWith("*Model_Space", System.StringComparison.OrdinalIgnoreCase)
            || Name.StartsWith("*Paper_Space", System.StringComparison.OrdinalIgnoreCase);
        public bool IsFromExternalReference => _pathName.Length > 0;
        /// <summary>
        /// Always false in this stub; in AutoCAD it is true for a block that is an xref attached as
        /// an overlay.
        /// </summary>
        public bool IsFromOverlayReference => false;
        /// <summary>
        /// Any block with a path reports Resolved here, even one whose file GetXrefDatabase can't
        /// find; AutoCAD reports the xref's actual state, such as FileNotFound or Unloaded.
        /// </summary>
        public XrefStatus XrefStatus => IsFromExternalReference ? XrefStatus.Resolved : XrefStatus.NotAnXref;
        public string PathName { get => _pathName; set { AssertWriteEnabled(); _pathName = value ?? string.Empty; } }
        public Point3d Origin { get => _origin; set { AssertWriteEnabled(); _origin = value; } }

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new System.ArgumentNullException(nameof(entity));
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            AssertWriteEnabled();
            long h = Database.AddObject(entity, ObjectId);
            _entities.Add(h);
            entity.TakeDatabaseDefaultsIfUnset(Database);
            Database.RaiseObjectAppended(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Ids(false).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private List<ObjectId> Ids(bool includingErased)
        {
            var result = new List<ObjectId>();
            if (Database == null) return result;
            // A resolved xref holds what its drawing's model space holds (those objects keep the xref drawing's handles).
            var xref = GetXrefDatabase(false);
            if (xref != null) return ((BlockTableRecord)xref.Lookup(xref.CurrentSpaceId.Handle.Value)).Ids(includingErased);
            foreach (long h in _entities)
            {
                var obj = Database.Lookup(h);
                if (obj != null && (includingErased || !obj.IsErased)) result.Add(obj.ObjectId);
            }
            return result;
        }

        // An xref's drawing is read from its path (beside the host drawing where the path is relative) when first
        // asked for; a path that names no file leaves it unresolved (null).
        public Database GetXrefDatabase(bool includeUnresolved)
        {
            // includeUnresolved is ignored here: a file that isn't found gives null whichever
            // value is passed, while in AutoCAD a true value also returns the database of an
            // unresolved xref.
            if (!IsFromExternalReference || Database == null) return null;
            if (_xrefDatabase == null)
            {
                var path = System.IO.Path.IsPathRooted(_pathName) || string.IsNullOrEmpty(Database.Filename)
                    ? _pathName
                    : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Database.Filename), _pathName);
                if (!System.IO.File.Exists(path)) return null;
                var xref = new Database(false, true);
                xref.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                xref.XrefBlockId = ObjectId;
                _xrefDatabase = xref;
            }
            return _xrefDatabase;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (!_origin.Equals(Point3d.Origin)) o["origin"] = DrawingJson.WritePoint(_origin);
            if (_pathName.Length > 0) o["pathName"] = _pathName;
            if (_comments.Length > 0) o["comments"] = _comments;
            o["$entities"] = new JArray(_entities.ToArray());
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _origin = o["origin"] == null ? Point3d.Origin : DrawingJson.ReadPoint(o["origin"]);
            _pathName = (string)o["pathName"] ?? string.Empty;
            _comments = (string)o["comments"] ?? string.Empty;
            _entities.Clear();
            if (o["$entities"] is JArray a) foreach (var t in a) _entities.Add((long)t);
        }
    }
}
