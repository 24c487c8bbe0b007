// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Transaction), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Opening an object for write (or changing it) keeps a snapshot of it; Abort, or Dispose without
    // Commit, puts every snapshot back and takes out the objects added inside. A nested transaction's
    // Commit hands its snapshots to the one outside it; the outermost Commit raises the Modified events.
    public class Transaction : RXObject
    {
        private readonly TransactionManager _manager;
        internal Transaction _parent;
        private readonly List<DBObject> _order = new List<DBObject>();
        private readonly Dictionary<DBObject, bool> _opened = new Dictionary<DBObject, bool>();
        private readonly Dictionary<DBObject, JObject> _snapshots = new Dictionary<DBObject, JObject>();
        private readonly List<DBObject> _created = new List<DBObject>();
        private bool _done;

        internal Transaction(TransactionManager manager) { _manager = manager; }

        public TransactionManager TransactionManager => _manager;
        internal bool IsActive => !_done;
        internal IEnumerable<DBObject> OpenedObjects => _order;

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var obj = id.Resolve() ?? throw new Runtime.Exception(ErrorStatus.WasErased);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) obj._database.AssertLockedForWrite();
            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && obj is Entity ent && ent.IsOnLockedLayer())
                throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
            Track(obj, mode == OpenMode.ForWrite);
            if (mode == OpenMode.ForWrite) Snapshot(obj);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null || !obj.IsResident) return;
            // A false add does nothing in this stub, whereas the host takes the object back out of
            // the transaction.
            if (add) RegisterCreated(obj);
        }

        internal void Track(DBObject obj, bool write)
        {
            if (_opened.TryGetValue(obj, out var wasWrite))
            {
                if (write && !wasWrite) _opened[obj] = true;
                return;
            }
            _opened[obj] = write;
            _order.Add(obj);
            if (!obj._openers.Contains(this)) obj._openers.Add(this);
        }

        internal void Snapshot(DBObject obj)
        {
            Track(obj, _opened.TryGetValue(obj, out var w) && w);
            if (_created.Contains(obj) || _snapshots.ContainsKey(obj)) return;
            _snapshots[obj] = obj.TakeSnapshot();
        }

        internal void RegisterCreated(DBObject obj)
        {
            if (!_created.Contains(obj)) _created.Add(obj);
            Track(obj, true);
        }

        internal bool IsOpenForWrite(DBObject obj) => !_done && _opened.TryGetValue(obj, out var w) && w;
        internal void MarkOpenForWrite(DBObject obj) { Track(obj, true); Snapshot(obj); }
        internal void MarkOpenForRead(DBObject obj) { if (_opened.ContainsKey(obj)) _opened[obj] = false; }

        public virtual void Commit()
        {
            if (_done) return;
            _manager.Remove(this, committing: true);
            _done = true;
            if (_parent != null && _parent.IsActive)
            {
                foreach (var obj in _order)
                {
                    obj._openers.Remove(this);
                    _parent.Track(obj, _opened[obj]);
                }
                foreach (var obj in _created) _parent.RegisterCreated(obj);
                foreach (var pair in _snapshots)
                    if (!_parent._snapshots.ContainsKey(pair.Key) && !_parent._created.Contains(pair.Key))
                        _parent._snapshots[pair.Key] = pair.Value;
                return;
            }
            foreach (var obj in _order)
            {
                obj._openers.Remove(this);
                if (obj._modifiedPending && obj._openers.Count == 0 && obj.IsResident) obj.RaiseModified();
            }
        }

        public virtual void Abort()
        {
            if (_done) return;
            _manager.Remove(this, committing: false);
            _done = true;
            foreach (var obj in _order) obj._openers.Remove(this);
            foreach (var pair in _snapshots)
            {
                pair.Key.RestoreSnapshot(pair.Value);
                pair.Key._modifiedPending = false;
                pair.Key._openedForModifyRaised = false;
            }
            for (int i = _created.Count - 1; i >= 0; i--)
            {
                var obj = _created[i];
                obj.Database?.RemoveObject(obj);
                obj.RaiseUnappended();
                obj.RaiseGoodbye();
            }
            foreach (var pair in _snapshots)
                if (pair.Key.IsResident && !_created.Contains(pair.Key)) pair.Key.RaiseModifiedWhileUndoing();
        }

        protected override void DeleteUnmanagedObject()
        {
            if (!_done) Abort();
        }
    }
}
