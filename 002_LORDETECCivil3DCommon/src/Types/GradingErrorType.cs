namespace LORDETEC.Civil3D.Common.Types;
/// <summary>
    /// Represents common issues that can occur during grading or alignment operations.
    /// </summary>
    public enum GradingErrorType
    {
        /// <summary>
        /// The node overhangs the corresponding feature line or shape.
        /// </summary>
        NodeOverhang,

        /// <summary>
        /// The node underhangs the corresponding feature line or shape.
        /// </summary>
        NodeUnderhang,

        /// <summary>
        /// The nodes and their corresponding feature lines or shapes overlap, 
        /// causing modification failure.
        /// </summary>
        OverlapGeneric,

        /// <summary>
        /// The feature line of the node fully encloses the corresponding shape.
        /// </summary>
        OverlapFullyEnclosed,

        /// <summary>
        /// One object partially overlaps another.
        /// </summary>
        OverlapPartial,

        /// <summary>
        /// Special Overlap when one of the geometric object of different types.
        /// </summary>
        OverlapGeometricalError,

        /// <summary>
        /// A modification failure related to object extension.
        /// </summary>
        ExtensionFailed,
        
        /// <summary>
        /// An issue with assigning elevations to features lines.
        /// </summary>
        ElevationFailed,

        /// <summary>
        /// A modification failure involving FeatureLine objects.
        /// </summary>
        FeatureLineFailed,

        /// <summary>
        /// Splitting operation not working.
        /// </summary>
        SplitFailed,
        
        /// <summary>
        /// Members from here on have no summary; their names are the only description in this file.
        /// </summary>
        SiteFailed,
        
        PiPointFailed,

        NakedNode,          

        DisconnectedRoadSpine,

        OpenBoundary,       

        MissingBoundaryLayer,

        NotFeatureLineBoundary,

        ZeroElevationBoundary,

        DegenerateGraphEdge,

        OverlapVolumeExceeded,

        ClosedLotLine,

        UnexpectedClosedPolyline,

        OversizedSurface,

        SurfaceSizeNotVerified,

        LotLineOutsideSurface,

        LotLineCoverageNotVerified,

        RightOfWayOutsideSurface,

        RightOfWayCoverageNotVerified,

        LotLineOpenEnd,

        RightOfWayOpenEnd,

        None,

        /// <summary>
        /// Keep Unknown last so that adding a new member does not renumber the existing ones.
        /// </summary>
        Unknown
    }
