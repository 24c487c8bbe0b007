// Stand-in for Autodesk.Civil.DatabaseServices.Styles.LabelStyle (the host's API), written for this project.
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    // A label style; the collection it belongs to (spot elevation, slope) is kept as its kind.
    public class LabelStyle : StyleBase
    {
        internal string Kind { get; set; } = string.Empty;

        public LabelStyle() { }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["kind"] = Kind;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            Kind = (string)o["kind"] ?? string.Empty;
        }
    }
}
