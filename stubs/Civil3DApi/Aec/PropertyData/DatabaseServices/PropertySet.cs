// Stand-in for Autodesk.Aec.PropertyData.DatabaseServices.PropertySet (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    // The values of one definition's properties for one object, by property name; a property's id is its
    // position in the definition.
    public class PropertySet : DBObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private long _definition;

        public PropertySet() { }

        internal PropertySet(PropertySetDefinition definition) { _definition = definition.Handle.Value; }

        public ObjectId PropertySetDefinition => _definition == 0 || Database == null ? ObjectId.Null : new ObjectId(Database, _definition);
        public string PropertySetDefinitionName => (PropertySetDefinition.Resolve() as PropertySetDefinition)?.Name ?? string.Empty;

        private List<(string Name, DataType Type, object Default)> Properties =>
            (PropertySetDefinition.Resolve() as PropertySetDefinition)?.Properties ?? new List<(string, DataType, object)>();

        public int PropertyNameToId(string name)
        {
            int id = Properties.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (id < 0) throw new ArgumentException("No property named '" + name + "'.", nameof(name));
            return id;
        }

        public object GetAt(int id)
        {
            var property = Properties[id];
            return _values.TryGetValue(property.Name, out var value) ? value : property.Default;
        }

        public void SetAt(int id, object value)
        {
            var property = Properties[id];
            AssertWriteEnabled();
            _values[property.Name] = value;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_definition != 0) o["definition"] = DrawingJson.HandleText(_definition);
            o["values"] = new JObject(_values.Select(v => new JProperty(v.Key, v.Value == null ? null : JToken.FromObject(v.Value))));
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _definition = DrawingJson.ReadHandle(o["definition"]);
            _values.Clear();
            if (o["values"] is JObject values)
                foreach (var v in values) _values[v.Key] = (v.Value as JValue)?.Value;
        }
    }
}
