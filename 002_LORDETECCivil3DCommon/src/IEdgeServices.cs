/*
 * Declares edge operations on lot lines: extending them to the shortest bound, splitting them at
 * crossing objects, flattening a curve, and reporting a length held by the implementation.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common
{
    public interface IEdgeServices
    {
        List<ExtensionInfo> ExtendToShortest(List<GeometryWrapperBase> lotLines, List<ExtensionInfo> bounds);

        SplitInfo SplitAtCrossingObjects(List<GeometryWrapperBase> lotLines);
        void FlattenEdge(Curve curve);
        double GetLength();
    }
}
