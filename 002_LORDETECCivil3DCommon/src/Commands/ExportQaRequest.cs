/*
 * Carries the inputs for a QA export as one immutable object: naming, lot data, label options,
 * drawing flags and the CAD handles to check. Every value is set once in the constructor and read
 * through get-only properties.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class ExportQaRequest
    {
        public ExportQaRequest(
            string exportName,
            LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots,
            LotLabelOptions lotLabelOptions,
            bool setbacksDrawn,
            bool wallsDrawn,
            IReadOnlyList<FeatureLineHandle> curbs,
            IReadOnlyList<FeatureLineHandle> setbacks,
            IReadOnlyList<FeatureLineHandle> swales,
            IReadOnlyList<CadEntityHandle> lotLabels,
            IReadOnlyList<CadEntityHandle> wallLabels,
            CadEntityHandle mainSurface)
        {
            // ExportName, BlockLots and LotLabelOptions are stored without any null check, so they
            // may be null.
            ExportName     = exportName;
            BlockLots      = blockLots;
            LotLabelOptions = lotLabelOptions;
            SetbacksDrawn  = setbacksDrawn;
            WallsDrawn     = wallsDrawn;
            // Null handle lists become empty lists, so consumers can iterate every list without
            // null checks. A list that is passed in is stored as given rather than copied.
            Curbs          = curbs ?? new List<FeatureLineHandle>();
            Setbacks       = setbacks ?? new List<FeatureLineHandle>();
            Swales         = swales ?? new List<FeatureLineHandle>();
            LotLabels      = lotLabels ?? new List<CadEntityHandle>();
            WallLabels     = wallLabels ?? new List<CadEntityHandle>();
            // MainSurface is a struct and so is never null itself; a missing surface appears as a
            // handle whose IsNull is true.
            MainSurface    = mainSurface;
        }

        public string ExportName { get; }
        public LORDETEC.Civil3D.Common.Dtos.BlockLots BlockLots { get; }
        public LotLabelOptions LotLabelOptions { get; }
        public bool SetbacksDrawn { get; }
        public bool WallsDrawn { get; }
        public IReadOnlyList<FeatureLineHandle> Curbs { get; }
        public IReadOnlyList<FeatureLineHandle> Setbacks { get; }
        public IReadOnlyList<FeatureLineHandle> Swales { get; }
        public IReadOnlyList<CadEntityHandle> LotLabels { get; }
        public IReadOnlyList<CadEntityHandle> WallLabels { get; }
        public CadEntityHandle MainSurface { get; }
    }
}
