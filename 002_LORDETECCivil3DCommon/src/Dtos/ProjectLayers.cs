/*
 * Layer and threshold settings for a project, exposed to COM through IProjectLayers. They hold
 * curve, surface, site, corridor and boundary layer lists, the drawing file name, the project id
 * and the issue-length and overlap thresholds. The shorter constructor sets the lists and identity
 * and leaves the thresholds at their initializers.
 */
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DrawingSettings;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// A fixed GUID with ClassInterfaceType.None gives COM clients a stable class id and access to
    /// members only through IProjectLayers.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3EC590EA-27F7-43EF-8FE3-08246F6CF4FC")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ProjectLayers : IProjectLayers
    {
        public List<string> Curves { get; set; }
        public List<string> Surfaces { get; set; }
        public List<string> Sites { get; set; }
        public List<string> Corridors { get; set; }
        public List<string> Boundaries { get; set; }
        public string DwgFileName { get; set; }
        public string ProjectId { get; set; }
        public bool HasExistingProject { get; set; }
        public double MaxIssueLengthToFlag { get; set; } = 1.5;
        public double MinIssueLengthToFlag { get; set; } = DocumentManager.MinIssueLengthToFlag;
        public double MaxOverlapTolerance { get; set; } = 1.0;

        public ProjectLayers(
            List<string> curves,
            List<string> surfaces,
            List<string> sites,
            List<string> corridors,
            string dwgFileName,
            string projectId = null,
            bool hasExistingProject = false,
            List<string> boundaries = null
        )
        {
            this.Curves = curves;
            this.Surfaces = surfaces;
            this.Sites = sites;
            this.Corridors = corridors;
            // Falls back to the very list passed as curves, so Boundaries and Curves then share
            // one list and edits to one show in the other. A new empty list is made only when both
            // are null.
            this.Boundaries = boundaries ?? curves ?? new List<string>();
            this.DwgFileName = dwgFileName;
            // A null project id becomes an empty string; the other arguments are stored as given,
            // null included.
            this.ProjectId = projectId ?? string.Empty;
            this.HasExistingProject = hasExistingProject;
        }

        /// <summary>
        /// Chains with null boundaries, so Boundaries is curves or an empty list, then overwrites
        /// the three thresholds.
        /// </summary>
        public ProjectLayers(
            List<string> curves,
            List<string> surfaces,
            List<string> sites,
            List<string> corridors,
            string dwgFileName,
            string projectId,
            bool hasExistingProject,
            double maxIssueLengthToFlag,
            double minIssueLengthToFlag,
            double maxOverlapTolerance
        ) : this(curves, surfaces, sites, corridors, dwgFileName, projectId, hasExistingProject, null)
        {
            this.MaxIssueLengthToFlag = maxIssueLengthToFlag;
            this.MinIssueLengthToFlag = minIssueLengthToFlag;
            this.MaxOverlapTolerance = maxOverlapTolerance;
        }

    }
}
