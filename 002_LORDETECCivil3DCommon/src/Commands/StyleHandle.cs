/*
 * Wraps an opaque style object in a value type. The default value, Null, has no tag, and equality
 * and hashing defer to the wrapped object.
 */
using System;

namespace LORDETEC.Civil3D.Common.Commands
{
    public readonly struct StyleHandle : IEquatable<StyleHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;
        public StyleHandle(object tag) { Tag = tag; }
        public static StyleHandle Null => default;
        public bool Equals(StyleHandle other) => Equals(Tag, other.Tag);
        public override bool Equals(object obj) => obj is StyleHandle h && Equals(h);
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }
}
