/*
 * Wraps AutoCAD ObjectIds in site, entity and feature-line handles, and unwraps them again from
 * the handle's Tag. A null id always maps to the type's Null handle. Unwrapping gives
 * ObjectId.Null whenever the Tag is not a boxed ObjectId.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Helpers for wrapping and unwrapping LORDETEC handle structs.
    /// </summary>
    internal static class HandleConversions
    {
        public static SiteHandle ToSiteHandle(this ObjectId id)
            => id.IsNull ? SiteHandle.Null : new SiteHandle(id);

        /// <summary>
        /// Pattern-matches on the boxed Tag; a null Tag or one of any other type yields
        /// ObjectId.Null instead of throwing.
        /// </summary>
        public static ObjectId ToObjectId(this SiteHandle h)
            => h.Tag is ObjectId id ? id : ObjectId.Null;

        public static CadEntityHandle ToEntityHandle(this ObjectId id)
            => id.IsNull ? CadEntityHandle.Null : new CadEntityHandle(id);

        public static ObjectId ToObjectId(this CadEntityHandle h)
            => h.Tag is ObjectId id ? id : ObjectId.Null;

        public static FeatureLineHandle ToFeatureLineHandle(this ObjectId id)
            => id.IsNull ? FeatureLineHandle.Null : new FeatureLineHandle(id);

        public static ObjectId ToObjectId(this FeatureLineHandle h)
            => h.Tag is ObjectId id ? id : ObjectId.Null;

        /// <summary>
        /// Keeps order and count: null ids become FeatureLineHandle.Null entries rather than being
        /// skipped.
        /// </summary>
        public static System.Collections.Generic.List<FeatureLineHandle> ToHandles(this System.Collections.Generic.IEnumerable<ObjectId> ids)
        {
            var result = new System.Collections.Generic.List<FeatureLineHandle>();
            foreach (var id in ids) result.Add(id.ToFeatureLineHandle());
            return result;
        }

        /// <summary>
        /// Likewise keeps every position: a handle without an ObjectId Tag becomes ObjectId.Null in
        /// place.
        /// </summary>
        public static System.Collections.Generic.List<ObjectId> ToObjectIds(this System.Collections.Generic.IEnumerable<CadEntityHandle> handles)
        {
            var result = new System.Collections.Generic.List<ObjectId>();
            foreach (var h in handles) result.Add(h.ToObjectId());
            return result;
        }
    }
}
