/*
 * Builds the arrays of DXF group-code pairs that the editor uses as selection filters. Group code
 * 0 tests the entity type and code -4 opens or closes a logical group. Each call builds a new
 * array, so callers can wrap it in a SelectionFilter without affecting other callers.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common
{
    internal class SelectionFilterTypedValues
    {
        /// <summary>
        /// Matches lines only, then drops any line whose layer matches the NOT group.
        /// </summary>
        public static TypedValue[] LineTypedValues()
        {
            // The comma in the layer value lists two layer names, so a line on either one is
            // excluded.
            TypedValue[] typedValues = new TypedValue[]
            {
                new TypedValue(0,"LINE"),
                new TypedValue(-4, "<NOT"),
                new TypedValue((int)DxfCode.LayerName, "NORMAL_ESFERA,NORMAL_BARRA"),
                new TypedValue(-4, "NOT>")
            };

            return typedValues;
        }

        /// <summary>
        /// Accepts any one of the listed curve and feature-line entity types, with no layer
        /// condition.
        /// </summary>
        public static TypedValue[] CurvesTypedValues()
        {
            TypedValue[] typedValues = new TypedValue[]
            {
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "<or"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "LWPOLYLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE2D"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE3D"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "ARC"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "CIRCLE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "ELLIPSE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "SPLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_CORRIDOR_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_PARCEL_SEGMENT"),
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "or>")
            };

            return typedValues;
        }

        /// <summary>
        /// Combines an entity-type OR group with a layer test under an outer AND. An object
        /// therefore matches only when both its type is listed and its layer matches layerName.
        /// </summary>
        public static TypedValue[] LayerTypedValues(string layerName)
        {

            // This type list is the curve list plus block references and TIN surfaces. layerName
            // is applied as a filter pattern, so a comma-separated value matches any of the names
            // in it.
            TypedValue[] typedValues = new TypedValue[]
            {
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "<and"),
                // entity type
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "<or"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "LWPOLYLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE2D"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE3D"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "ARC"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "CIRCLE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "ELLIPSE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "SPLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "INSERT"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_TIN_SURFACE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_CORRIDOR_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_PARCEL_SEGMENT"),
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "or>"),

                //Layer
                new TypedValue(Convert.ToInt32(DxfCode.LayerName), layerName),
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "and>")
            };

            return typedValues;
        }
    }
}
