// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord), written for this project.
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = string.Empty;

        public string Name
        {
            get => _name;
            set { AssertWriteEnabled(); _name = value ?? string.Empty; }
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["name"] = _name;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _name = (string)o["name"] ?? string.Empty;
        }
    }
}
