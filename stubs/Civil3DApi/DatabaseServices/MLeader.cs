// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.MLeader), written for this project.
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A multileader with text content. As in the host, reading MText gives a new copy each time, and setting it
    // copies the given text in.
    public class MLeader : Entity
    {
        private JObject _mtext;

        public MText MText
        {
            get
            {
                if (_mtext == null) return null;
                var copy = new MText();
                copy.ReadJson((JObject)_mtext.DeepClone());
                return copy;
            }
            set
            {
                AssertWriteEnabled();
                if (value == null) { _mtext = null; return; }
                var o = new JObject();
                value.WriteJson(o);
                _mtext = o;
            }
        }

        internal override Extents3d? ComputeExtents() => MText?.Bounds;

        internal override void TransformCore(Matrix3d transform)
        {
            var text = MText;
            if (text == null) return;
            text.TransformCore(transform);
            var o = new JObject();
            text.WriteJson(o);
            _mtext = o;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_mtext != null) o["mtext"] = _mtext.DeepClone();
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _mtext = o["mtext"] as JObject;
            if (_mtext != null) _mtext = (JObject)_mtext.DeepClone();
        }
    }
}
