// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord), written for this project.
using Autodesk.AutoCAD.Colors;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LayerTableRecord : SymbolTableRecord
    {
        private Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        private bool _isOff, _isFrozen, _isLocked, _isHidden;
        private bool _isPlottable = true;
        private string _linetype = "Continuous";
        private LineWeight _lineWeight = LineWeight.ByLineWeightDefault;
        private string _description = string.Empty;

        public Color Color { get => _color; set { AssertWriteEnabled(); _color = value; } }
        public bool IsOff { get => _isOff; set { AssertWriteEnabled(); _isOff = value; } }
        public bool IsFrozen { get => _isFrozen; set { AssertWriteEnabled(); _isFrozen = value; } }
        public bool IsLocked { get => _isLocked; set { AssertWriteEnabled(); _isLocked = value; } }
        public LineWeight LineWeight { get => _lineWeight; set { AssertWriteEnabled(); _lineWeight = value; } }
        public string Description { get => _description; set { AssertWriteEnabled(); _description = value ?? string.Empty; } }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["color"] = DrawingJson.WriteColor(_color);
            if (_isOff) o["off"] = true;
            if (_isFrozen) o["frozen"] = true;
            if (_isLocked) o["locked"] = true;
            if (_isHidden) o["hidden"] = true;
            if (!_isPlottable) o["plottable"] = false;
            if (_linetype != "Continuous") o["linetype"] = _linetype;
            if (_lineWeight != LineWeight.ByLineWeightDefault) o["lineWeight"] = (int)_lineWeight;
            if (_description.Length > 0) o["description"] = _description;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _color = o["color"] == null ? Color.FromColorIndex(ColorMethod.ByAci, 7) : DrawingJson.ReadColor(o["color"]);
            _isOff = (bool?)o["off"] ?? false;
            _isFrozen = (bool?)o["frozen"] ?? false;
            _isLocked = (bool?)o["locked"] ?? false;
            _isHidden = (bool?)o["hidden"] ?? false;
            _isPlottable = (bool?)o["plottable"] ?? true;
            _linetype = (string)o["linetype"] ?? "Continuous";
            _lineWeight = (LineWeight)((int?)o["lineWeight"] ?? (int)LineWeight.ByLineWeightDefault);
            _description = (string)o["description"] ?? string.Empty;
        }
    }
}
