// Stand-in for Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition (the host's API), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    // A named list of properties, each with its data type and default value.
    public class PropertySetDefinition : DBObject
    {
        internal readonly List<(string Name, DataType Type, object Default)> Properties = new List<(string, DataType, object)>();
        private string _name = string.Empty;

        public PropertySetDefinition() { }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["name"] = _name;
            var props = new JArray();
            foreach (var p in Properties)
                props.Add(new JObject { ["name"] = p.Name, ["dataType"] = p.Type.ToString(), ["default"] = p.Default == null ? null : JToken.FromObject(p.Default) });
            o["properties"] = props;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _name = (string)o["name"] ?? string.Empty;
            Properties.Clear();
            // A property with no dataType reads back as Text, and a type name outside this stub's
            // four DataType members, which are fewer than the host's, makes Enum.Parse throw.
            foreach (JObject p in (JArray)o["properties"] ?? new JArray())
                Properties.Add(((string)p["name"], (DataType)Enum.Parse(typeof(DataType), (string)p["dataType"] ?? "Text", true), (p["default"] as JValue)?.Value));
        }
    }
}
