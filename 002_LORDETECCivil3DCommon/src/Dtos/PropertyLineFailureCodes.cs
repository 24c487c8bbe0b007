namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// Stable machine-readable codes for invalid-property-line validation results.
    /// </summary>
    public static class PropertyLineFailureCodes
    {
        /// <summary>A FeatureLine boundary has no meaningful elevation profile for grading.</summary>
        public const string ZeroElevationFeatureLine = "ZeroElevationFeatureLine";

        /// <summary>A lot does not have exactly one qualifying property-line boundary candidate.</summary>
        public const string InvalidBoundaryEntityCount = "InvalidBoundaryEntityCount";

        /// <summary>The boundary could not be opened, inspected, or revalidated for a reason unrelated to its geometry.</summary>
        public const string ValidationUnavailable = "ValidationUnavailable";

        /// <summary>Civil:3D grading objects cause color handling to be skipped for AcDbFace candidates.</summary>
        public const string IgnoredCivilGradingObject = "IgnoredCivilGradingObject";

        /// <summary>An unclosed boundary FeatureLine was ignored because closed boundaries are required.</summary>
        public const string OpenBoundaryFeatureLine = "OpenBoundaryFeatureLine";

        /// <summary>A boundary reference could not be opened as a FeatureLine.</summary>
        public const string NotFeatureLine = "NotFeatureLine";

        /// <summary>A FeatureLine belongs to a site different from the property-line site being exported.</summary>
        public const string SiteMismatch = "SiteMismatch";
    }
}
