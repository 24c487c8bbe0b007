// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.SymbolTable), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // The records are the objects this table owns; names are looked up without regard to case.
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<long> _records = new List<long>();

        public ObjectId this[string key]
        {
            get
            {
                var id = Find(key, false);
                if (id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Key not found: " + key);
                return id;
            }
        }

        public bool Has(string key) => !Find(key, false).IsNull;
        public bool Has(ObjectId id) => !id.IsNull && id.Database == Database && _records.Contains(id.Handle.Value) && !id.IsErased;

        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (string.IsNullOrEmpty(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName);
            if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "Duplicate record name: " + value.Name);
            AssertWriteEnabled();
            long handle = Database.AddObject(value, ObjectId);
            _records.Add(handle);
            Database.RaiseObjectAppended(value);
            return value.ObjectId;
        }

        internal long AddRecord(SymbolTableRecord record, long handle)
        {
            long h = Database.AddObject(record, ObjectId, handle);
            _records.Add(h);
            return h;
        }

        internal ObjectId Find(string key, bool includingErased)
        {
            if (key == null || Database == null) return ObjectId.Null;
            foreach (long h in _records)
            {
                if (Database.Lookup(h) is SymbolTableRecord r && (includingErased || !r.IsErased)
                    && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase))
                    return r.ObjectId;
            }
            return ObjectId.Null;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Ids(false).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private IEnumerable<ObjectId> Ids(bool includingErased)
        {
            var result = new List<ObjectId>();
            if (Database == null) return result;
            foreach (long h in _records)
            {
                var obj = Database.Lookup(h);
                if (obj != null && (includingErased || !obj.IsErased)) result.Add(obj.ObjectId);
            }
            return result;
        }

        // The record list is derived from the records' owners when a file is read, and kept for undo.
        internal override void WriteJson(Newtonsoft.Json.Linq.JObject o)
        {
            base.WriteJson(o);
            o["$records"] = new Newtonsoft.Json.Linq.JArray(_records.ToArray());
        }

        internal override void ReadJson(Newtonsoft.Json.Linq.JObject o)
        {
            base.ReadJson(o);
            _records.Clear();
            if (o["$records"] is Newtonsoft.Json.Linq.JArray a) foreach (var t in a) _records.Add((long)t);
        }
    }
}
