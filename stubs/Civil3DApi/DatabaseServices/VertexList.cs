// Helper of the stand-in for the host's API (not a host type), written for this project: the vertex objects
// a 2D or 3D polyline owns. They join the database with their polyline and are saved inside its entry.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal sealed class VertexList<T> where T : Entity
    {
        private readonly Entity _owner;
        private List<long> _handles = new List<long>();
        private List<T> _pending = new List<T>();

        public VertexList(Entity owner) { _owner = owner; }

        public List<T> Items
        {
            get
            {
                if (!_owner.IsResident) return new List<T>(_pending);
                var list = new List<T>();
                foreach (long h in _handles)
                    if (_owner.Database.Lookup(h) is T v && !v.IsErased) list.Add(v);
                return list;
            }
        }

        public List<ObjectId> Ids => Items.ConvertAll(v => v.ObjectId);

        public ObjectId Append(T vertex)
        {
            _owner.AssertWriteEnabled();
            if (!_owner.IsResident) { _pending.Add(vertex); return ObjectId.Null; }
            _handles.Add(_owner.Database.AddObject(vertex, _owner.ObjectId));
            _owner.Database.RaiseObjectAppended(vertex);
            return vertex.ObjectId;
        }

        public void OnOwnerAdded()
        {
            foreach (var v in _pending) _handles.Add(_owner.Database.AddObject(v, _owner.ObjectId));
            _pending.Clear();
        }

        public void Write(JObject o, Func<T, JToken> write)
        {
            var a = new JArray();
            foreach (var v in Items) a.Add(write(v));
            o["vertices"] = a;
            if (_owner.IsResident) o["$vertices"] = new JArray(_handles.ToArray());
        }

        // A snapshot names the vertex objects; a file or a copy gives their data, and new vertex objects are made.
        public void Read(JObject o, Func<JToken, T> make)
        {
            _handles = new List<long>();
            _pending = new List<T>();
            if (o["$vertices"] is JArray handles)
            {
                foreach (var h in handles) _handles.Add((long)h);
                return;
            }
            foreach (var token in o["vertices"] as JArray ?? new JArray())
            {
                var v = make(token);
                if (_owner.IsResident) _handles.Add(_owner.Database.AddObject(v, _owner.ObjectId));
                else _pending.Add(v);
            }
        }
    }
}
