// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.MLeader), written for this project.
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A multileader with text content. As in the host, reading MText gives a new copy each time, and setting it
    // copies the given text in. Each leader line is kept as the point its arrow points at.
    public class MLeader : Entity
    {
        private JObject _mtext;
        private readonly System.Collections.Generic.List<Point3d> _leaderPoints = new System.Collections.Generic.List<Point3d>();

        public int LeaderLineCount => _leaderPoints.Count;

        // Adds a leader line whose arrow points at the point; returns its index.
        public int AddLeaderLine(Point3d point)
        {
            AssertWriteEnabled();
            _leaderPoints.Add(point);
            return _leaderPoints.Count - 1;
        }

        public Point3d GetFirstVertex(int leaderLineIndex) => _leaderPoints[leaderLineIndex];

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
            for (int i = 0; i < _leaderPoints.Count; i++) _leaderPoints[i] = _leaderPoints[i].TransformBy(transform);
            var o = new JObject();
            text.WriteJson(o);
            _mtext = o;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_mtext != null) o["mtext"] = _mtext.DeepClone();
            if (_leaderPoints.Count > 0) o["leaders"] = new JArray(_leaderPoints.Select(p => new JArray(p.X, p.Y, p.Z)));
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _mtext = o["mtext"] as JObject;
            if (_mtext != null) _mtext = (JObject)_mtext.DeepClone();
            _leaderPoints.Clear();
            foreach (var p in (o["leaders"] as JArray) ?? new JArray())
                _leaderPoints.Add(new Point3d((double)p[0], (double)p[1], (double)p[2]));
        }
    }
}
