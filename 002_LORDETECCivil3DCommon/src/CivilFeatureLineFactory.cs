/*
 * Turns each boundary of zone points into a Civil 3D feature line on the site given to the
 * constructor. It first builds an open 3D polyline in model space and creates the feature line
 * from it. The polyline is then erased. It runs inside the caller's transaction and returns a
 * handle only for boundaries whose feature line was created.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    public class CivilFeatureLineFactory : IFeatureLineFactory
    {
        private readonly ObjectId _siteId;

        public CivilFeatureLineFactory(ObjectId siteId)
        {
            _siteId = siteId;
        }

        public IEnumerable<FeatureLineHandle> CreateFromBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries)
        {
            var results = new List<FeatureLineHandle>();
            Database db = DocumentManager.ActiveDocument.Database;
            // Works only inside an outer transaction; without one it throws instead of starting
            // its own.
            Transaction tr = db.TransactionManager.TopTransaction
                ?? throw new InvalidOperationException("Zone feature-line creation requires an active CAD transaction.");
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            foreach (IEnumerable<ZonePoint> boundary in boundaries)
            {
                Polyline3d polyline = new Polyline3d(
                    Poly3dType.SimplePoly,
                    new Point3dCollection(boundary.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()),
                    false);
                ms.AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);

                try
                {
                    // The N format gives 32 hex digits with no dashes for a unique name; a throw
                    // here is swallowed, so that boundary yields no handle.
                    ObjectId featureLineId = FeatureLine.Create($"ZoneFL_{Guid.NewGuid():N}", polyline.ObjectId, _siteId);
                    if (!featureLineId.IsNull)
                    {
                        results.Add(new FeatureLineHandle(featureLineId));
                    }
                }
                catch
                {
                }

                try
                {
                    // The polyline only serves as the source for the feature line, so it is erased
                    // whether or not creation succeeded.
                    polyline.Erase();
                }
                catch
                {
                }
            }

            return results;
        }
    }
}
