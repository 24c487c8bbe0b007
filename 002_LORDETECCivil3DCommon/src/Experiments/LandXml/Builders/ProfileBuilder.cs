using System;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Creates a road's layout profile on its alignment from the export's PVIs: a PVI with a curve
    /// length gets a symmetric parabola of that length. Returns ObjectId.Null when there are fewer
    /// than two PVIs or the profile can't be made, so the importer skips the corridor.
    /// </summary>
    public static class ProfileBuilder
    {
        public static ObjectId Build(CivilDocument civDoc, Database db, Transaction tr, RoadData road, ObjectId alignId)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var pvis = road.Profile?.Pvis;
            if (pvis == null || pvis.Count < 2)
            {
                ed.WriteMessage($"\n  [WARN] No vertical geometry for '{road.Name}' (needs at least two PVIs).");
                return ObjectId.Null;
            }

            string profileName = $"{road.Name}_Profile";
            try
            {
                // On the alignment's layer (a null layer id), with the drawing's default style and label set.
                var profileId = Profile.CreateByLayout(profileName, alignId, ObjectId.Null, ObjectId.Null, ObjectId.Null);
                var profile = (Profile)tr.GetObject(profileId, OpenMode.ForWrite);

                for (int i = 0; i < pvis.Count; i++)
                {
                    var pvi = pvis[i];
                    // The end PVIs carry no curve.
                    bool inner = i > 0 && i < pvis.Count - 1;
                    if (inner && pvi.CurveLength > 0)
                        profile.PVIs.AddPVISymParabola(pvi.Sta, pvi.Elev, pvi.CurveLength);
                    else
                        profile.PVIs.AddPVI(pvi.Sta, pvi.Elev);
                }

                ed.WriteMessage($"\n  ✓ Profile '{profileName}' created ({profile.PVIs.Count} PVIs)");
                return profileId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage($"\n  [ERROR] Profile for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (InvalidOperationException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Profile for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (ArgumentException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Profile for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
        }
    }
}
