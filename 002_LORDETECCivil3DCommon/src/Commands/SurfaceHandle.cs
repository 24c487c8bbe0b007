/*
 * Wraps an opaque surface object in a value type. The default value, Null, has no tag, and
 * LabelOrchestrator tests IsNull to skip main surface labelling.
 */
using System;

namespace LORDETEC.Civil3D.Common.Commands
{
    public readonly struct SurfaceHandle : IEquatable<SurfaceHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;
        public SurfaceHandle(object tag) { Tag = tag; }
        public static SurfaceHandle Null => default;
        public bool Equals(SurfaceHandle other) => Equals(Tag, other.Tag);
        public override bool Equals(object obj) => obj is SurfaceHandle h && Equals(h);
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }
}
