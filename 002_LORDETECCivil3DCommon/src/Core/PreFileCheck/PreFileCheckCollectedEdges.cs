using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Deterministic, deduplicated enumeration of collected edge geometry for the prefilecheck
    /// pipeline. Edges are deduplicated by handle; edges without a valid handle are skipped.
    /// </summary>
    internal static class PreFileCheckCollectedEdges
    {
        /// <summary>
        /// Output order follows GetAllLayerElements and then the order of lot lines within each
        /// slot; only the first wrapper for a given handle is kept. Null slots, null wrappers and
        /// invalid ObjectIds are skipped, and a null input gives an empty list.
        /// </summary>
        internal static List<GeometryWrapperBase> All(BlockLotElements elements)
        {
            var seenHandles = new HashSet<string>();
            var all = new List<GeometryWrapperBase>();
            if (elements == null) return all;
            foreach (var kv in elements.GetAllLayerElements())
            {
                var slot = kv.Value;
                if (slot == null) continue;
                var lotLines = slot.Value.Item1;
                if (lotLines != null)
                {
                    foreach (var e in lotLines)
                    {
                        if (e == null) continue;
                        if (!e.ObjectId.IsValid) continue;
                        var h = e.ObjectId.Handle.ToString();
                        if (seenHandles.Add(h)) all.Add(e);
                    }
                }
            }
            return all;
        }
    }
}
