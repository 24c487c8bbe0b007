// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.MLeader), written for this project.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A multileader with text content. As in the host, reading MText gives a new copy each time, and setting it
    // copies the given text in.
    public class MLeader : Entity
    {
        private JObject _mtext;
        private readonly List<Point3d> _leaderLines = new List<Point3d>();

        // One arrow a leader line, pointing at the given point; returns the line's index.
        public int AddLeaderLine(Point3d point)
        {
            AssertWriteEnabled();
            _leaderLines.Add(point);
            return _leaderLines.Count - 1;
        }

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
            for (int i = 0; i < _leaderLines.Count; i++) _leaderLines[i] = _leaderLines[i].TransformBy(transform);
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
            if (_leaderLines.Count > 0) o["leaderLines"] = new JArray(_leaderLines.Select(p => new JArray(p.X, p.Y, p.Z)));
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _mtext = o["mtext"] as JObject;
            if (_mtext != null) _mtext = (JObject)_mtext.DeepClone();
            _leaderLines.Clear();
            foreach (var p in o["leaderLines"] as JArray ?? new JArray())
                _leaderLines.Add(new Point3d((double)p[0], (double)p[1], p.Count() > 2 ? (double)p[2] : 0));
        }
    }
}
