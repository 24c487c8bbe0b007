// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DBDictionary), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Named entries (keys without regard to case, kept sorted); the dictionary owns what it holds.
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private SortedDictionary<string, long> _entries = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public int Count => Live().Count;

        public bool Contains(string entryName) => entryName != null && _entries.TryGetValue(entryName, out long h) && IsLive(h);
        public bool Contains(ObjectId id) => !id.IsNull && Live().Exists(e => e.Value == id);

        public ObjectId GetAt(string entryName)
        {
            if (!Contains(entryName)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Key not found: " + entryName);
            return new ObjectId(Database, _entries[entryName]);
        }

        public string NameAt(ObjectId id) => Live().Find(e => e.Value == id).Key;

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (string.IsNullOrEmpty(searchKey) || newValue == null) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            AssertWriteEnabled();
            if (_entries.TryGetValue(searchKey, out long old) && Database.Lookup(old) is DBObject previous && !ReferenceEquals(previous, newValue))
                previous.Erase();
            if (!newValue.IsResident)
            {
                Database.AddObject(newValue, ObjectId);
                _entries[searchKey] = newValue._handle;
                Database.RaiseObjectAppended(newValue);
            }
            else
            {
                newValue._ownerHandle = _handle;
                _entries[searchKey] = newValue._handle;
            }
            return newValue.ObjectId;
        }

        public ObjectId Remove(string key)
        {
            var id = GetAt(key);
            AssertWriteEnabled();
            _entries.Remove(key);
            return id;
        }

        public void Remove(ObjectId id)
        {
            string key = NameAt(id) ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            Remove(key);
        }

        private bool IsLive(long handle) => Database != null && Database.Lookup(handle) is DBObject o && !o.IsErased;

        private List<DBDictionaryEntry> Live()
        {
            var list = new List<DBDictionaryEntry>();
            foreach (var pair in _entries)
                if (IsLive(pair.Value)) list.Add(new DBDictionaryEntry(pair.Key, new ObjectId(Database, pair.Value)));
            return list;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            var entries = new JObject();
            foreach (var pair in _entries)
                if (Database == null || Database.Lookup(pair.Value) is DBObject e && !e.IsErased) entries[pair.Key] = DrawingJson.HandleText(pair.Value);
            o["entries"] = entries;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _entries = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (o["entries"] is JObject entries)
                foreach (var pair in entries) _entries[pair.Key] = DrawingJson.ReadHandle(pair.Value);
        }

        internal override void OnFileLoaded()
        {
            foreach (long h in _entries.Values)
                if (Database.Lookup(h) is DBObject member) member._ownerHandle = _handle;
        }
    }
}
