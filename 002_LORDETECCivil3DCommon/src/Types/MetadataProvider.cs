using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Types
{
    /// <summary>
    /// The active document is read on each call, so the drawing the user is working in is used.
    /// A null active document at that moment makes that call throw.
    /// </summary>
    internal static class MetadataProvider
    {
        private static Document _doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        internal static string GetUnitType()
        {
            var db = _doc.Database;
            if (db == null)
            {
                return string.Empty;
            }

            if (db.Insunits != UnitsValue.Undefined)
            {
                return db.Insunits.ToString();
            }

            return "Unitless";
        }

        internal static int GetPrecision()
        {
            var db = _doc.Database;
            if (db == null)
            {
                // int.MaxValue marks "no database" instead of a real precision, so callers must
                // not use it to format numbers.
                return int.MaxValue;
            }

            return db.Luprec;
        }

        internal static string GetLengthType()
        {
            var db = _doc.Database;
            if (db == null)
            {
                return string.Empty;
            }

            // Casts LUNITS to the AutoCAD enum, so the result is a name such as Decimal rather
            // than a number.
            return ((LengthUnitType)db.Lunits).ToString();
        }
    }
}
