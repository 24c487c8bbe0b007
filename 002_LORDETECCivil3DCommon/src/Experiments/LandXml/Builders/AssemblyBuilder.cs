using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Creates the road's assembly (undivided crowned road) at the start of its horizontal geometry.
    /// The export holds no lane layout, so no subassemblies are attached here. Returns ObjectId.Null
    /// when the assembly can't be made, so the importer skips the corridor.
    /// </summary>
    public static class AssemblyBuilder
    {
        public static ObjectId Build(CivilDocument civDoc, Database db, Transaction tr, RoadData road)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            string assemblyName = $"{road.Name}_Assembly";
            var first = road.Alignment?.CoordGeom?.FirstOrDefault()?.Start;
            var location = first != null && first.Length >= 2 ? new Point3d(first[0], first[1], 0) : Point3d.Origin;

            try
            {
                var assemblyId = civDoc.AssemblyCollection.Add(assemblyName, AssemblyType.UndividedCrownedRoad, location);
                ed.WriteMessage($"\n  ✓ Assembly '{assemblyName}' created");
                return assemblyId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage($"\n  [ERROR] Assembly for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (InvalidOperationException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Assembly for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (ArgumentException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Assembly for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
        }
    }
}
