// Stand-in for Autodesk.Aec.PropertyData.DatabaseServices.PropertySet (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    // The values of one definition's properties for one object, by property name.
    public class PropertySet : DBObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private long _definition;

        public PropertySet() { }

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
            // Unlike the host, which stores property sets in the DWG, this stub reads them from
            // JSON, and any value that is an array or object comes back as null.
            if (o["values"] is JObject values)
                foreach (var v in values) _values[v.Key] = (v.Value as JValue)?.Value;
        }
    }
}
