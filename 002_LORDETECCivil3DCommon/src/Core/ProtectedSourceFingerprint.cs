/*
 * Plain data records for tracking protected source geometry and lot-line ties. A fingerprint holds
 * an entity's handle, role, type, layer, closed flag, and its vertices and bulges as strings. A
 * mutation pairs a handle and role with text differences. The tie records hold per-role check
 * flags and expected versus completed counts. List members start empty instead of null.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Core
{
    public sealed class ProtectedSourceFingerprint
    {
        public string Role { get; set; }
        public string HandleId { get; set; }
        public string EntityType { get; set; }
        public string Layer { get; set; }
        public bool Closed { get; set; }
        public IReadOnlyList<string> Vertices { get; set; } = new List<string>();
        public IReadOnlyList<string> Bulges { get; set; } = new List<string>();
    }

    public sealed class ProtectedSourceMutation
    {
        public string HandleId { get; set; }
        public string Role { get; set; }
        public IReadOnlyList<string> Differences { get; set; } = new List<string>();
    }

    public sealed class LotLineTieObservation
    {
        public string Role { get; set; }
        public bool HasCandidate { get; set; }
        public bool IsValid { get; set; }
        public bool HasControl { get; set; }
        public bool HasFiniteIntersection { get; set; }
        public bool ElevationMatched { get; set; }
    }

    public sealed class LotLineTieEvidence
    {
        public string Role { get; set; }
        public int Expected { get; set; }
        public int Completed { get; set; }
    }
}
