/*
 * Reads Civil 3D drawing geometry for export QA: feature line vertices, wall polyline vertices,
 * lot label text and positions, and main surface elevations. Every public method starts from
 * handles in the request passed to the constructor, whose Tag holds an ObjectId, and opens each
 * object read-only through ObjectHelpers.WithObject. Entries whose Tag is not an ObjectId are
 * skipped rather than failing the whole read. Feature lines and walls both end as flat PlanPoint
 * lists, so points from separate objects are simply concatenated in request order.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>Reads the <see cref="IExportQaDrawing"/> geometry from the Civil 3D drawing.</summary>
    internal sealed class CivilExportQaDrawing : IExportQaDrawing
    {
        /// <summary>
        /// Source of every handle list and of the main surface; it is set once and only read
        /// afterwards.
        /// </summary>
        private readonly ExportQaRequest _request;

        internal CivilExportQaDrawing(ExportQaRequest request)
        {
            _request = request;
        }

        public IReadOnlyList<PlanPoint> FeatureLineVertices(string handle)
        {
            // A handle that does not resolve returns null, which callers can tell apart from an
            // empty vertex list.
            if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId id))
            {
                return null;
            }

            return ObjectHelpers.WithObject<FeatureLine, IReadOnlyList<PlanPoint>>(
                id,
                OpenMode.ForRead,
                ReadVertices,
                null);
        }

        public IReadOnlyList<PlanPoint> DrawnVertices(QaCheck check, string namePrefix = null)
        {
            // Only the wall case ignores namePrefix; feature line checks filter by it.
            switch (check)
            {
                case QaCheck.Curb:
                    return FeatureLines(_request.Curbs, namePrefix);
                case QaCheck.Setback:
                    return FeatureLines(_request.Setbacks, namePrefix);
                case QaCheck.Swale:
                    return FeatureLines(_request.Swales, namePrefix);
                case QaCheck.Wall:
                    return WallVertices();
                // Any other QaCheck value yields an empty list rather than null or an exception.
                default:
                    return new List<PlanPoint>();
            }
        }

        public IReadOnlyList<QaLabel> LotLabels()
        {
            List<QaLabel> labels = new List<QaLabel>();
            foreach (CadEntityHandle entity in _request.LotLabels)
            {
                // Labels without a resolved ObjectId are dropped silently, so the result can be
                // shorter than the request's label list.
                if (!(entity.Tag is ObjectId id))
                {
                    continue;
                }

                // Location is the MText insertion point, and Contents is the raw MText string,
                // which may include formatting codes.
                QaLabel label = ObjectHelpers.WithObject<MText, QaLabel>(
                    id,
                    OpenMode.ForRead,
                    text => new QaLabel(new PlanPoint(text.Location.X, text.Location.Y, text.Location.Z), text.Contents),
                    null);
                if (label != null)
                {
                    labels.Add(label);
                }
            }
            return labels;
        }

        public double? SurfaceElevation(double x, double y)
        {
            // With no resolved main surface, every query returns null without opening anything.
            if (!(_request.MainSurface.Tag is ObjectId surfaceId))
            {
                return null;
            }

            return ElevationAt(surfaceId, x, y);
        }

        /// <summary>
        /// Static so an elevation can be read from any surface id, not only the request's main
        /// surface.
        /// </summary>
        internal static double? ElevationAt(ObjectId surfaceId, double x, double y)
        {
            return ObjectHelpers.WithObject<TinSurface, double?>(
                surfaceId,
                OpenMode.ForRead,
                surface =>
                {
                    // FindElevationAtXY throws for points outside the surface; exceptions that
                    // IsCriticalException does not flag become null, so a miss is "no elevation",
                    // not a failure.
                    try
                    {
                        return surface.FindElevationAtXY(x, y);
                    }
                    catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
                    {
                        return null;
                    }
                },
                null);
        }

        private static List<PlanPoint> FeatureLines(IReadOnlyList<FeatureLineHandle> handles, string namePrefix)
        {
            List<PlanPoint> points = new List<PlanPoint>();
            foreach (FeatureLineHandle handle in handles)
            {
                if (!(handle.Tag is ObjectId id))
                {
                    continue;
                }

                points.AddRange(ObjectHelpers.WithObject<FeatureLine, IReadOnlyList<PlanPoint>>(
                    id,
                    OpenMode.ForRead,
                    featureLine =>
                    {
                        // A null prefix means no filtering. Matching is ordinal and
                        // case-sensitive: prefix "CB" keeps "CB-01" but not "cb-01", and an
                        // unnamed line counts as "" and passes only an empty prefix.
                        if (namePrefix != null
                            && !(featureLine.Name ?? string.Empty).StartsWith(namePrefix, StringComparison.Ordinal))
                        {
                            return new List<PlanPoint>();
                        }

                        return ReadVertices(featureLine);
                    },
                    new List<PlanPoint>()));
            }
            return points;
        }

        private static IReadOnlyList<PlanPoint> ReadVertices(FeatureLine featureLine)
        {
            List<PlanPoint> result = new List<PlanPoint>();
            // Only elevation-point vertices are read, in the order GetPoints returns them, with
            // their Z kept.
            foreach (Autodesk.AutoCAD.Geometry.Point3d point in featureLine.GetPoints(FeatureLinePointType.ElevationPoint))
            {
                result.Add(new PlanPoint(point.X, point.Y, point.Z));
            }
            return result;
        }

        private List<PlanPoint> WallVertices()
        {
            List<PlanPoint> points = new List<PlanPoint>();
            foreach (CadEntityHandle wallLabel in _request.WallLabels)
            {
                if (!(wallLabel.Tag is ObjectId id))
                {
                    continue;
                }

                points.AddRange(ObjectHelpers.WithObject<BlockReference, List<PlanPoint>>(
                    id,
                    OpenMode.ForRead,
                    blockReference =>
                    {
                        // Relies on a transaction already being open on the label's database; the
                        // block definition, its polylines and their vertices are all opened
                        // through it.
                        Transaction transaction = blockReference.Database.TransactionManager.TopTransaction;
                        BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(
                            blockReference.BlockTableRecord,
                            OpenMode.ForRead);
                        List<PlanPoint> wspoints = new List<PlanPoint>();

                        // Only Polyline3d entities directly in the block definition contribute;
                        // other entities, including nested block references, are skipped.
                        foreach (ObjectId subentId in blockTableRecord)
                        {
                            if (!(transaction.GetObject(subentId, OpenMode.ForRead) is Polyline3d poly))
                            {
                                continue;
                            }

                            foreach (ObjectId vertexId in poly)
                            {
                                PolylineVertex3d vertex = (PolylineVertex3d)transaction.GetObject(
                                    vertexId,
                                    OpenMode.ForRead);
                                // Vertex positions are in block coordinates, so BlockTransform
                                // moves them to world coordinates. For example, with the block
                                // inserted at (100, 50, 0), unrotated and unscaled, a vertex at
                                // (2, 3, 0) becomes (102, 53, 0).
                                Autodesk.AutoCAD.Geometry.Point3d transformed = vertex.Position.TransformBy(
                                    blockReference.BlockTransform);
                                wspoints.Add(new PlanPoint(transformed.X, transformed.Y, transformed.Z));
                            }
                        }

                        return wspoints;
                    },
                    new List<PlanPoint>()));
            }
            return points;
        }
    }
}
