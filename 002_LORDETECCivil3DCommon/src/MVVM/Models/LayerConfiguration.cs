using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Represents the configuration settings for layers and corridors.
    /// </summary>
    public class LayerConfiguration
    {
        /// <summary>
        /// Gets or sets the layer patterns keyed by layer type.
        /// </summary>
        public Dictionary<string, List<string>> Layers { get; set; } = new Dictionary<string, List<string>>();
       

        
        /// <summary>
        /// Gets or sets the unique identifier for the project.
        /// </summary>
        public string ProjectId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the name of the project.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the submit mode for the configuration (e.g., "create" or "update").
        /// </summary>
        public string SubmitMode { get; set; } = "create";

        /// <summary>
        /// Gets or sets the content hash of the configuration.
        /// </summary>
        public string ContentHash { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether to automatically trim overhanging lotlines.
        /// </summary>
        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines { get; set; } = false;
        /// <summary>
        /// Gets or sets the trim tolerance value for lotline overhanging detection.
        /// </summary>
        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance { get; set; } = 1.2;

        /// <summary>
        /// Gets or sets the maximum length of an issue to flag.
        /// </summary>
        public double MaxIssueLengthToFlag { get; set; } = 1.5;

        /// <summary>
        /// Gets or sets the minimum length of an issue to flag.
        /// </summary>
        public double MinIssueLengthToFlag { get; set; } = DocumentManager.MinIssueLengthToFlag;

        /// <summary>
        /// Gets or sets the maximum tolerance for overlap.
        /// </summary>
        public double MaxOverlapTolerance { get; set; } = 1.0;

        /// <summary>
        /// Property to store the selected surface's handle (as a string)
        /// </summary>
        public string SelectedSurfaceHandleId { get; set; } = string.Empty;

        /// <summary>
        /// List of surface names as detected. This preserves the order of the surfaces/meshes in the document.
        /// </summary>
        public List<string> SurfaceNames { get; set; } = new List<string>();

        /// <summary>
        /// Dictionary mapping property line corridor names to their corresponding surface handles.
        /// Key = corridor name (case-insensitive), Value = surface handle string
        /// </summary>
        public Dictionary<string, string> PropertyLineSurfaceHandleId { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
