/*
 * Classifies an AutoCAD or Civil 3D runtime class into a coarse ObjectClassType. It first looks up
 * the exact class name in a static table, then checks inheritance from FeatureLine and then Curve,
 * and otherwise returns Unknown.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Utils
{
    public class ObjectClassTypeHelper
    {
        public enum ObjectClassType
        {
            Curve,
            Surface,
            BlockReference,
            Corridor,
            Alignment,
            FeatureLine,
            Unknown
        }

        /// <summary>
        /// May be null; the constructor does not check it, and GetObjectClassType returns Unknown
        /// in that case.
        /// </summary>
        private readonly RXClass _objectClass;

        // Dictionary for O(1) class name lookups instead of sequential comparisons
        private static readonly Dictionary<string, ObjectClassType> _classNameToTypeMap = new()
        {
            { "AcDbCurve", ObjectClassType.Curve },
            { "AcDbPolyline", ObjectClassType.Curve },
            { "AcDbArc", ObjectClassType.Curve },
            { "AcDbCircle", ObjectClassType.Curve },
            { "ACDdLine", ObjectClassType.Curve },
            { "AcDbLine", ObjectClassType.Curve },
            { "AeccDbCorridor", ObjectClassType.Corridor },
            { "AcDbBlockReference", ObjectClassType.BlockReference },
            { "AeccDbSurfaceTin", ObjectClassType.Surface },
            { "AeccDbAlignment", ObjectClassType.Alignment },
            { "AeccDbFeatureLine", ObjectClassType.FeatureLine },
            { "AECC_FEATURE_LINE", ObjectClassType.FeatureLine },
            { "AeccDbAutoCorridorFeatureLine", ObjectClassType.FeatureLine },
            { "AeccDbAutoFeatureLine", ObjectClassType.FeatureLine },
        };

        // Cached RXClass objects for inheritance checking, resolved on first use
        private static RXClass _curveClass;
        /// <summary>
        /// Both RXClass fields are resolved lazily on first use and then shared by all instances.
        /// </summary>
        private static RXClass _featureLineClass;

        public ObjectClassTypeHelper(RXClass objectClass)
        {
            _objectClass = objectClass;
        }

        public ObjectClassType GetObjectClassType()
        {
            // First, try direct O(1) dictionary lookup for the exact class name
            if (_objectClass != null && _objectClass.Name != null &&
                _classNameToTypeMap.TryGetValue(_objectClass.Name, out var mappedType))
            {
                return mappedType;
            }

            // If not found in direct mapping, check for derived classes using cached RXClass references
            if (_objectClass != null)
            {
                // Check FeatureLine derived classes
                var featureLineClassRef = _featureLineClass ??=
                    RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.FeatureLine));
                // FeatureLine is tested before Curve, so any class deriving from both is reported
                // as FeatureLine.
                if (_objectClass.IsDerivedFrom(featureLineClassRef))
                {
                    return ObjectClassType.FeatureLine;
                }

                // Check Curve derived classes
                var curveClassRef = _curveClass ??=
                    RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve));
                // For example, an unlisted class derived from Curve, such as a spline class, still
                // maps to Curve here.
                if (_objectClass.IsDerivedFrom(curveClassRef))
                {
                    return ObjectClassType.Curve;
                }
            }

            // Surface, BlockReference, Corridor and Alignment are recognized only by an exact name
            // match, because they have no inheritance fallback.
            return ObjectClassType.Unknown;
        }
    }
}
