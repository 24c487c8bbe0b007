// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.LinetypeTableRecord), written for this project.
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LinetypeTableRecord : SymbolTableRecord
    {
        private string _description = string.Empty;

        public string AsciiDescription
        {
            get => _description;
            set { AssertWriteEnabled(); _description = value ?? string.Empty; }
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_description.Length > 0) o["description"] = _description;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _description = (string)o["description"] ?? string.Empty;
        }
    }
}
