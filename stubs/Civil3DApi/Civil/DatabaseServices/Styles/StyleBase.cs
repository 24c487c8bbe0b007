// Stand-in for Autodesk.Civil.DatabaseServices.Styles.StyleBase (the host's API), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    // A named style; styles live in the named objects dictionary and are found by name through StylesRoot.
    // Each display component of a style is visible or not and has a layer; a component not written down is
    // visible on layer "0".
    public abstract class StyleBase : DBObject
    {
        private readonly Dictionary<string, (bool Visible, string Layer)> _components = new Dictionary<string, (bool, string)>();
        private string _name = string.Empty;
        private string _description = string.Empty;

        public string Name
        {
            get => _name;
            set { AssertWriteEnabled(); _name = value ?? string.Empty; }
        }

        public string Description
        {
            get => _description;
            set { AssertWriteEnabled(); _description = value ?? string.Empty; }
        }

        internal (bool Visible, string Layer) GetComponent(string key) =>
            _components.TryGetValue(key, out var c) ? c : (true, "0");

        internal void SetComponent(string key, bool visible, string layer)
        {
            AssertWriteEnabled();
            _components[key] = (visible, layer);
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["name"] = _name;
            if (_description.Length > 0) o["description"] = _description;
            if (_components.Count == 0) return;
            var display = new JObject();
            foreach (var pair in _components) display[pair.Key] = new JObject { ["visible"] = pair.Value.Visible, ["layer"] = pair.Value.Layer };
            o["display"] = display;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _name = (string)o["name"] ?? string.Empty;
            _description = (string)o["description"] ?? string.Empty;
            _components.Clear();
            if (o["display"] is JObject display)
                foreach (var pair in display)
                    _components[pair.Key] = ((bool?)pair.Value["visible"] ?? true, (string)pair.Value["layer"] ?? "0");
        }
    }
}
