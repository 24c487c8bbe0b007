// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ObjectId), written for this project.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // An id is the database and the object's handle; the object itself lives in the database.
    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        private readonly Database _database;
        private readonly long _handle;

        internal ObjectId(Database database, long handle)
        {
            _database = database;
            _handle = handle;
        }

        public static ObjectId Null => default(ObjectId);

        public bool IsNull => _database == null || _handle == 0;
        public bool IsValid => !IsNull && !_database.IsDisposed && _database.Lookup(_handle) != null;
        public bool IsResident => IsValid;
        public bool IsErased => Resolve()?.IsErased ?? false;
        public bool IsEffectivelyErased
        {
            get
            {
                var obj = Resolve();
                for (int depth = 0; obj != null && depth < 64; depth++)
                {
                    if (obj.IsErased) return true;
                    obj = obj.OwnerId.Resolve();
                }
                return false;
            }
        }

        public Handle Handle => new Handle(_handle);
        public Database Database => _database;
        public RXClass ObjectClass { get { var obj = Resolve(); return obj == null ? null : RXClass.GetClass(obj.GetType()); } }

        internal DBObject Resolve() => IsNull ? null : _database.Lookup(_handle);

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);

        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var tr = _database.TransactionManager.TopTransaction;
            if (tr == null) throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
            return tr.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
        }

        [Obsolete("Use transactions.")]
        public DBObject Open(OpenMode mode) => Open(mode, false, false);

        /// <summary>
        /// The mode and the locked-layer flag are ignored: the object is returned as it is, not
        /// opened, so it needs no Close as it would in the host.
        /// </summary>
        [Obsolete("Use transactions.")]
        public DBObject Open(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var obj = Resolve() ?? throw new Runtime.Exception(IsNull ? ErrorStatus.NullObjectId : ErrorStatus.WasErased);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            return obj;
        }

        public bool Equals(ObjectId other) => ReferenceEquals(_database, other._database) && _handle == other._handle
            || IsNull && other.IsNull;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => IsNull ? 0 : _handle.GetHashCode() ^ _database.GetHashCode();
        public int CompareTo(ObjectId other) => _handle.CompareTo(other._handle);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public static bool operator <(ObjectId a, ObjectId b) => a._handle < b._handle;
        public static bool operator >(ObjectId a, ObjectId b) => a._handle > b._handle;

        public override string ToString() => "(" + _handle + ")";
    }
}
