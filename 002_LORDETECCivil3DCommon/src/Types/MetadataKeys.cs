namespace LORDETEC.Civil3D.Common.Types
{
    /// <summary>Stable <see cref="System.Collections.Generic.Dictionary{string, System.Object}"/> keys for bridge <c>Metadata</c> on <c>MapChecks</c> (CAD ↔ HTTP JSON parity).</summary>
    internal static class MetadataKeys
    {
        /// <summary>
        /// Both the constant name and its value are spelled "Lenght". The value is the key used on
        /// the wire, so changing its spelling breaks the match with stored or sent metadata.
        /// </summary>
        public const string LenghtType = "LenghtType";
        /// <summary>
        /// Filled from MetadataProvider.GetPrecision, which returns int.MaxValue when there is no
        /// database.
        /// </summary>
        public const string Precision = "Precision";
        /// <summary>
        /// Filled from GetUnitType: an INSUNITS name, "Unitless", or empty when there is no
        /// database.
        /// </summary>
        public const string UnitType = "UnitType";
        public const string SelectedSurfaceHandleIds = "SelectedSurfaceHandleIds";
        public const string MaxIssueLengthToFlag = "MaxIssueLengthToFlag";
        public const string MinIssueLengthToFlag = "MinIssueLengthToFlag";
        public const string MaxOverlapTolerance = "MaxOverlapTolerance";
        public const string ProjectName = "ProjectName";
        /// <summary>Active drawing file basename (localhost bridge / Control Room JSON).</summary>
        public const string DrawingFileName = "DrawingFileName";
        /// <summary>TargetDrawingManager session id for multi-drawing localhost routing.</summary>
        public const string DrawingSessionId = "DrawingSessionId";
        /// <summary>Surface handle id for property boundary elevation/remediation (DEV Done controls)</summary>
        public const string PropertyLineSurfaceHandleId = "PropertyLineSurfaceHandleId";
        /// <summary>Optional trace hash of edge metadata string at run start</summary>
        public const string ContentHash = "ContentHash";
        /// <summary>CLI submit mode on <see cref="MapCheck.Metadata"/> (optional). Values: auto, full, remediate.
        /// <c>remediate</c> is accepted for CAD↔CLI contract fidelity but is a no-op in C3D today (see
        /// SPEC_ISSUE_156_Remediation_CLI).</summary>
        public const string SubmitMode = "SubmitMode";
        /// <summary>Extractor replay context (test_run MVP, Phase C). Carries one of
        /// <c>Issue156C3dHarness.TestRunReplayStage2D</c> / <c>3D</c> with paired
        /// <see cref="ContentHash"/>. C3D partitions edges and surfaces by this context, not a stable session id.</summary>
        public const string TestRunReplayContext = "TestRunReplayContext";
        /// <summary>
        /// These are values stored under TestRunReplayContext, not keys in their own right.
        /// </summary>
        public const string TestRunReplayStage2D = "2d_checks";
        public const string TestRunReplayStage3D = "3d_checks";
        /// <summary>Optional mapping of existing-elevation layer JSON name to Civil 3D surface
        /// <c>Handle.ToString()</c>. Used by local HTTP to emit Elevation issues for stale or visible-but-unused
        /// benchmark surfaces.</summary>
        public const string ExistingElevationSurfaceByLayer = "ExistingElevationSurfaceByLayer";
        /// <summary>Reserved (skipped past range-value validation, historical no-op).</summary>
        public const string PreFileCheck = "PreFileCheck";

        /// <summary>Obsolete JSON shapes from retired DEV Done remediation — never ship in map_checks or validation-status JSON.</summary>
        public static readonly string[] DeprecatedMetadataKeys =
        {
            "PropertyLineRemediation",
            "PropertyLineSurfaceElevation",
        };
    }
}
