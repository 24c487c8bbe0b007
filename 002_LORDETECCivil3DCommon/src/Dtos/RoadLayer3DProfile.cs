using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// Describes a BlockLots road layer/geometry bucket whose edges can be read and replaced.
    /// </summary>
    public sealed class RoadLayer3DProfile
    {
        /// <summary>
        /// Private so the four static instances below are the only profiles;
        /// RoadLayer3DProfiles.All lists exactly these.
        /// </summary>
        private RoadLayer3DProfile(
            string layerName,
            string jsonLayerName,
            Func<BlockLotElements, List<GeometryWrapperBase>> getEdges,
            Action<BlockLotElements, List<GeometryWrapperBase>> setEdges)
        {
            LayerName = layerName;
            JsonLayerName = jsonLayerName;
            GetEdges = getEdges;
            SetEdges = setEdges;
        }

        /// <summary>
        /// The AutoCAD layer name of the road layer.
        /// </summary>
        public string LayerName { get; }

        /// <summary>
        /// Normalized JSON section name under <c>BlockLots.elements</c>.
        /// </summary>
        public string JsonLayerName { get; }

        /// <summary>
        /// Returns null when the layer's structure is absent from the elements, so callers must
        /// handle a missing bucket separately from an empty edge list.
        /// </summary>
        public Func<BlockLotElements, List<GeometryWrapperBase>> GetEdges { get; }

        /// <summary>
        /// Does nothing when the layer's structure is absent; it never creates one.
        /// </summary>
        public Action<BlockLotElements, List<GeometryWrapperBase>> SetEdges { get; }

        /// <summary>
        /// The structure is a nullable value type, so Value is a copy; the modified copy must be
        /// written back through setStructure or SetGeometry is lost.
        /// </summary>
        private static Action<BlockLotElements, List<GeometryWrapperBase>> CreateSetter(
            Func<BlockLotElements, BlockLotElementsStructure?> getStructure,
            Action<BlockLotElements, BlockLotElementsStructure?> setStructure)
        {
            return (elements, edges) =>
            {
                var structure = getStructure(elements);
                if (structure == null)
                    return;

                // Value is safe here only because the null case returned above.
                var value = structure.Value;
                value.SetGeometry(edges);
                // Writing back is required because value is a copy, not a reference into elements.
                setStructure(elements, value);
            };
        }

        /// <summary>
        /// Right-of-way road layer.
        /// </summary>
        public static readonly RoadLayer3DProfile RightOfWay = new RoadLayer3DProfile(
            "RW",
            LayerManager.RIGHT_OF_WAY_JSON_NAME,
            elements => elements.RightOfAways?.Item1,
            CreateSetter(
                getStructure: e => e.RightOfAways,
                setStructure: (e, s) => e.RightOfAways = s));

        /// <summary>
        /// Sidewalk road layer.
        /// </summary>
        public static readonly RoadLayer3DProfile Sidewalk = new RoadLayer3DProfile(
            "Sidewalk",
            LayerManager.SIDEWALK_JSON_NAME,
            elements => elements.Sidewalks?.Item1,
            CreateSetter(
                getStructure: e => e.Sidewalks,
                setStructure: (e, s) => e.Sidewalks = s));

        /// <summary>
        /// Curb road layer.
        /// </summary>
        public static readonly RoadLayer3DProfile Curb = new RoadLayer3DProfile(
            "Curb",
            LayerManager.CURB_JSON_NAME,
            elements => elements.Curbs?.Item1,
            CreateSetter(
                getStructure: e => e.Curbs,
                setStructure: (e, s) => e.Curbs = s));

        /// <summary>
        /// Edge of pavement road layer.
        /// </summary>
        public static readonly RoadLayer3DProfile EdgeOfPavement = new RoadLayer3DProfile(
            "EOP",
            LayerManager.EDGE_OF_PAVEMENT_JSON_NAME,
            elements => elements.EdgeOfPavements?.Item1,
            CreateSetter(
                getStructure: e => e.EdgeOfPavements,
                setStructure: (e, s) => e.EdgeOfPavements = s));
    }

    /// <summary>
    /// Central registry of the BlockLots road layers.
    /// </summary>
    public static class RoadLayer3DProfiles
    {
        /// <summary>
        /// All registered road layers.
        /// </summary>
        public static readonly IReadOnlyList<RoadLayer3DProfile> All = new List<RoadLayer3DProfile>
        {
            RoadLayer3DProfile.RightOfWay,
            RoadLayer3DProfile.Sidewalk,
            RoadLayer3DProfile.Curb,
            RoadLayer3DProfile.EdgeOfPavement
        };

        /// <summary>
        /// Lookup a road layer by its AutoCAD layer name (case-insensitive).
        /// </summary>
        public static RoadLayer3DProfile FindByLayerName(string layerName)
        {
            // Null or empty names match no profile and return null rather than throwing.
            if (string.IsNullOrEmpty(layerName))
                return null;

            // Returns null for unknown names; "rw" and "RW" both find RightOfWay.
            return All.FirstOrDefault(profile =>
                string.Equals(profile.LayerName, layerName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
