/*
 * Holds a node's position, elevation, naked flag and adjacent boundary ids as plain settable data.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    public class SimplifiedNodeWrapper
    {
        public Point3dWrapper Position { get; set; }
        public double Elevation { get; set; }
        public bool IsNaked { get; set; }
        public List<string> AdjacentBoundaryIds { get; set; }
    }
}
