// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DBObject), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // The object itself lives in its database; every transaction that opens it gets this same instance.
    // A subclass calls AssertWriteEnabled() before it changes a field (that snapshots the object for undo and
    // marks it modified) and writes/reads all its fields in WriteJson/ReadJson (files, undo and Clone use them).
    public abstract class DBObject : Drawable
    {
        internal Database _database;
        internal long _handle;
        internal long _ownerHandle;
        private bool _erased;
        private long _extensionDictionary;
        private List<TypedValue> _xdata = new List<TypedValue>();

        // Transactions that have this object open (oldest first) and whether each opened it for write.
        internal readonly List<Transaction> _openers = new List<Transaction>();
        internal bool _modifiedPending;
        internal bool _openedForModifyRaised;
        private bool _isUndoing;

        protected DBObject() { }

        public ObjectId ObjectId => _database == null || _handle == 0 ? ObjectId.Null : new ObjectId(_database, _handle);
        public override ObjectId Id => ObjectId;
        public Handle Handle => new Handle(_handle);
        public Database Database => _handle == 0 ? null : _database;
        public ObjectId OwnerId
        {
            get => _database == null || _ownerHandle == 0 ? ObjectId.Null : new ObjectId(_database, _ownerHandle);
            internal set => _ownerHandle = value.IsNull ? 0 : value.Handle.Value;
        }

        public bool IsErased => _erased;
        public bool IsModified => _modifiedPending;
        public bool IsUndoing => _isUndoing;
        public bool IsWriteEnabled => _handle == 0 || _openers.Exists(t => t.IsOpenForWrite(this));
        internal bool IsResident => _database != null && _handle != 0;
        internal override bool CanDispose => !IsResident;

        public event EventHandler Modified;
        public event ObjectErasedEventHandler Erased;
        public event EventHandler Goodbye;
        public event EventHandler OpenedForModify;
        public event EventHandler Reappended;
        public event EventHandler Unappended;
        public event ObjectEventHandler Copied;

        // Called by every member that changes the object. As in the host, a resident object changes only while
        // a transaction has it open for write, and a document's object only while the document is locked.
        protected internal void AssertWriteEnabled()
        {
            if (!IsResident || _database.IsLoading) return;
            if (!IsWriteEnabled) throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
            _database.AssertLockedForWrite();
            var target = _openers.FindLast(t => t.IsOpenForWrite(this));
            target.Snapshot(this);
            if (!_openedForModifyRaised)
            {
                _openedForModifyRaised = true;
                OpenedForModify?.Invoke(this, EventArgs.Empty);
                _database.RaiseObjectOpenedForModify(this);
            }
            _modifiedPending = true;
        }

        internal void RaiseModified()
        {
            _modifiedPending = false;
            _openedForModifyRaised = false;
            Modified?.Invoke(this, EventArgs.Empty);
            _database?.RaiseObjectModified(this);
        }

        internal void RaiseGoodbye() => Goodbye?.Invoke(this, EventArgs.Empty);
        internal void RaiseUnappended() => Unappended?.Invoke(this, EventArgs.Empty);
        internal void RaiseReappended() => Reappended?.Invoke(this, EventArgs.Empty);

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            if (!IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            AssertWriteEnabled();
            _erased = erasing;
            OnErased(erasing);
            Erased?.Invoke(this, new ObjectErasedEventArgs(this, erasing));
            _database.RaiseObjectErased(this, erasing);
        }

        // Owners react here (a dictionary drops the entry of an erased object, a symbol table keeps it).
        internal virtual void OnErased(bool erasing) { }

        public void UpgradeOpen()
        {
            if (!IsResident) return;
            _database.AssertLockedForWrite();
            var t = _openers.Count > 0 ? _openers[_openers.Count - 1] : _database.TransactionManager.TopTransaction;
            t?.MarkOpenForWrite(this);
        }

        public void DowngradeOpen()
        {
            foreach (var t in _openers) t.MarkOpenForRead(this);
        }

        public void Close() { }
        public void Cancel() { }

        public void RecordGraphicsModified(bool setModified)
        {
            if (setModified) AssertWriteEnabled();
        }

        public void DisableUndoRecording(bool disable) { }

        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray());
            set
            {
                AssertWriteEnabled();
                if (value == null) return;
                // The data of each application named in the buffer replaces that application's data;
                // an application named with nothing after it loses its data.
                var incoming = SplitByApp(new List<TypedValue>(value.AsArray()));
                var current = SplitByApp(_xdata);
                foreach (var pair in incoming) current[pair.Key] = pair.Value;
                var merged = new List<TypedValue>();
                foreach (var pair in current)
                    if (pair.Value.Count > 1) merged.AddRange(pair.Value);
                _xdata = merged;
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            SplitByApp(_xdata).TryGetValue(applicationName ?? string.Empty, out var data);
            return data == null ? null : new ResultBuffer(data.ToArray());
        }

        private static Dictionary<string, List<TypedValue>> SplitByApp(List<TypedValue> values)
        {
            var result = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
            List<TypedValue> current = null;
            foreach (var tv in values)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    current = new List<TypedValue> { tv };
                    result[Convert.ToString(tv.Value)] = current;
                }
                else current?.Add(tv);
            }
            return result;
        }

        // The drawing keeps no persistent reactors of its own: an object's list is empty.
        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection();

        // A copy that is not in any database, with the same fields.
        public override object Clone()
        {
            var copy = (DBObject)Activator.CreateInstance(GetType(), true);
            copy._database = _database;
            var o = new JObject();
            WriteJson(o);
            // "$" fields are the object's own members (a block's entities, a polyline's vertex objects): a copy gets new ones.
            foreach (var p in new List<JProperty>(o.Properties())) if (p.Name.StartsWith("$")) p.Remove();
            copy.ReadJson(o);
            copy._handle = 0;
            copy._ownerHandle = 0;
            copy._extensionDictionary = 0;
            copy._erased = false;
            Copied?.Invoke(this, new ObjectEventArgs(copy));
            return copy;
        }

        // Undo support: the whole state as JSON, and back.
        internal JObject TakeSnapshot()
        {
            var o = new JObject();
            WriteJson(o);
            o["$owner"] = _ownerHandle;
            o["$erased"] = _erased;
            return o;
        }

        internal void RestoreSnapshot(JObject o)
        {
            _isUndoing = true;
            try
            {
                ReadJson(o);
                _ownerHandle = (long)o["$owner"];
                _erased = (bool)o["$erased"];
            }
            finally { _isUndoing = false; }
        }

        internal void RaiseModifiedWhileUndoing()
        {
            _isUndoing = true;
            try { RaiseModified(); } finally { _isUndoing = false; }
        }

        // Persistence: each class writes and reads its own fields and calls the base.
        internal virtual void WriteJson(JObject o)
        {
            if (_extensionDictionary != 0) o["extensionDictionary"] = DrawingJson.HandleText(_extensionDictionary);
            if (_xdata.Count > 0) o["xdata"] = DrawingJson.WriteTypedValues(_xdata);
        }

        internal virtual void ReadJson(JObject o)
        {
            _extensionDictionary = DrawingJson.ReadHandle(o["extensionDictionary"]);
            _xdata = o["xdata"] is JArray xd ? DrawingJson.ReadTypedValues(xd) : new List<TypedValue>();
        }

        // Called once the object is in a database (it can then add the objects it owns).
        internal virtual void OnAddedToDatabase() { }

        // Objects a drawing file keeps inside their owner's entry (polyline vertices) are not written on their own.
        internal virtual bool SavedByOwner => false;

        // After a whole file is read: owners rebuild what they derive from their members.
        internal virtual void OnFileLoaded() { }

        internal void SetErasedForLoad(bool erased) => _erased = erased;

        protected override void DeleteUnmanagedObject() { }
    }
}
