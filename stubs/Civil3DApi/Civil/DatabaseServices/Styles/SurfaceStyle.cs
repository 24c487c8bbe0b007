// Stand-in for Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle (the host's API), written for this project.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    // Each display component (border, triangles, boundary, ...) is visible or not and has a layer, in the model
    // view. A component not written down is visible on layer "0".
    public class SurfaceStyle : StyleBase
    {
        private readonly Dictionary<string, (bool Visible, string Layer)> _components = new Dictionary<string, (bool, string)>();

        public SurfaceStyle() { }

        public DisplayStyle GetDisplayStyleModel(SurfaceDisplayStyleType type) => new DisplayStyle(this, "model." + type);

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
            if (_components.Count == 0) return;
            var display = new JObject();
            foreach (var pair in _components) display[pair.Key] = new JObject { ["visible"] = pair.Value.Visible, ["layer"] = pair.Value.Layer };
            o["display"] = display;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _components.Clear();
            if (o["display"] is JObject display)
                foreach (var pair in display)
                    _components[pair.Key] = ((bool?)pair.Value["visible"] ?? true, (string)pair.Value["layer"] ?? "0");
        }
    }
}
