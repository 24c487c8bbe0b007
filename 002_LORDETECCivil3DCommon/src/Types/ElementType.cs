namespace LORDETEC.Civil3D.Common.Types
{
    /// <summary>
    /// Classification of drawing elements; the last four values are error categories, not drawing
    /// features.
    /// </summary>
    public enum ElementType
    {
        /// <summary>
        /// Represents a lot line element.
        /// </summary>
        LotLine,

        /// <summary>
        /// Represents a right-of-way element.
        /// </summary>
        RightOfWay,

        /// <summary>
        /// Represents a curb element.
        /// </summary>
        Curb,

        /// <summary>
        /// Represents an edge of pavement element.
        /// </summary>
        EdgeOfPavement,

        /// <summary>
        /// Represents an edge of swale element.
        /// </summary>
        EdgeOfSwale,

        /// <summary>
        /// Represents a road center line element.
        /// </summary>
        RoadCenterLine,

        /// <summary>
        /// Represents a road surface element.
        /// </summary>
        RoadSurface,

        /// <summary>
        /// Represents a corridor curb element.
        /// </summary>
        CorridorCurb,

        /// <summary>
        /// Represents a corridor edge of pavement element.
        /// </summary>
        CorridorEdgeOfPavement,

        /// <summary>
        /// Represents a property line element.
        /// </summary>
        PropertyLine,

        /// <summary>
        /// Represents a pond top of bank element.
        /// </summary>
        PondTopOfBank,

        /// <summary>
        /// Represents a limit of grade element.
        /// </summary>
        LimitOfGrade,

        /// <summary>
        /// Represents a limit of exclusion element.
        /// </summary>
        LimitOfExclusion,

        /// <summary>
        /// Represents a basin element.
        /// </summary>
        Basin,
        
        /// <summary>
        /// Represents an invalid extension element.
        /// </summary>
        InvalidExtension,
        
        /// <summary>
        /// Represents an invalid splits element.
        /// </summary>
        InvalidSplits,

        /// <summary>
        /// Represents an invalid adjacent element.
        /// </summary>
        InvalidAdjacent,

        /// <summary>
        /// Represents an invalid feature line element.
        /// </summary>
        InvalidFeatureline,

        EditPoint,
        ApproachChannel,
        ApproachChannelPass,
        ChannelSlope,
        ChannelSlopePass,
        ChannelCL,
        ChannelCLPass,
        LotLines,
        LotLinesPass,
        LimitOfGrading,
        LimitOfExclusionPass,
        DropLimitOfExclusionPass,
        RightOfWayPass,
        PropertyLinePass,
        PondTopOfCurb,
        PondTopOfCurbPass

    }
}
