// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Xrecord), written for this project.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Xrecord : DBObject
    {
        private List<TypedValue> _data = new List<TypedValue>();

        public ResultBuffer Data
        {
            get => _data.Count == 0 ? null : new ResultBuffer(_data.ToArray());
            set { AssertWriteEnabled(); _data = value == null ? new List<TypedValue>() : new List<TypedValue>(value.AsArray()); }
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["data"] = DrawingJson.WriteTypedValues(_data);
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _data = o["data"] is JArray a ? DrawingJson.ReadTypedValues(a) : new List<TypedValue>();
        }
    }
}
