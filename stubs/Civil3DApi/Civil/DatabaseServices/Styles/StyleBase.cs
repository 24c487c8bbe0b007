// Stand-in for Autodesk.Civil.DatabaseServices.Styles.StyleBase (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    // A named style; styles live in the named objects dictionary and are found by name through StylesRoot.
    public abstract class StyleBase : DBObject
    {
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

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["name"] = _name;
            if (_description.Length > 0) o["description"] = _description;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _name = (string)o["name"] ?? string.Empty;
            _description = (string)o["description"] ?? string.Empty;
        }
    }
}
