/*
 * Three value types wrap an arbitrary object tag, so site, feature-line and general CAD entity
 * references stay distinct types while sharing one behaviour. A handle is null when its tag is
 * null, and default(T) yields that null handle. Equality and hashing defer entirely to the tag.
 */
using System;

namespace LORDETEC.Civil3D.Common.Commands
{
    public readonly struct SiteHandle : IEquatable<SiteHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;

        public SiteHandle(object tag)
        {
            Tag = tag;
        }

        public static SiteHandle Null => default(SiteHandle);

        /// <summary>
        /// object.Equals returns true for two null tags and for the same reference, and otherwise
        /// calls the first tag's Equals, so any two null handles compare equal.
        /// </summary>
        public bool Equals(SiteHandle other) => object.Equals(Tag, other.Tag);
        public override bool Equals(object obj) => obj is SiteHandle other && Equals(other);
        /// <summary>
        /// A null tag hashes to 0, which keeps hashing consistent with all null handles being
        /// equal.
        /// </summary>
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }

    public readonly struct FeatureLineHandle : IEquatable<FeatureLineHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;

        public FeatureLineHandle(object tag)
        {
            Tag = tag;
        }

        public static FeatureLineHandle Null => default(FeatureLineHandle);

        public bool Equals(FeatureLineHandle other) => object.Equals(Tag, other.Tag);
        public override bool Equals(object obj) => obj is FeatureLineHandle other && Equals(other);
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }

    public readonly struct CadEntityHandle : IEquatable<CadEntityHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;

        public CadEntityHandle(object tag)
        {
            Tag = tag;
        }

        public static CadEntityHandle Null => default(CadEntityHandle);

        public bool Equals(CadEntityHandle other) => object.Equals(Tag, other.Tag);
        public override bool Equals(object obj) => obj is CadEntityHandle other && Equals(other);
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }
}
