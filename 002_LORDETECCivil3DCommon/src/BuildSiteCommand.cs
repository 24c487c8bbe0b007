using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// A breakline that was skipped, with its object id, handle, name and the reason.
    /// </summary>
    internal sealed class SurfaceBreaklineSkip
    {
        internal SurfaceBreaklineSkip(ObjectId id, string handle, string name, string reason)
        {
            Id = id;
            Handle = handle;
            Name = name;
            Reason = reason;
        }

        internal ObjectId Id { get; }
        internal string Handle { get; }
        internal string Name { get; }
        internal string Reason { get; }
    }

    /// <summary>
    /// One skip record for a boundary ring: the cause, the ring points and
    /// the two segment indices involved.
    /// </summary>
    internal sealed class RingSkipDiagnostic
    {
        /// <summary>
        /// The points list is stored as passed, not copied.
        /// </summary>
        internal RingSkipDiagnostic(string reason, System.Collections.Generic.List<Point3d> points, int segA, int segB)
        {
            Reason = reason;
            Points = points;
            SegA = segA;
            SegB = segB;
        }

        internal string Reason { get; }
        internal System.Collections.Generic.List<Point3d> Points { get; }
        internal int SegA { get; }
        internal int SegB { get; }
    }
}
