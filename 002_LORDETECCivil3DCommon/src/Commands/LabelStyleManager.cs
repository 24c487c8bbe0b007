using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Finds or makes the styles the export's surface and labels use, by name, in the collection of
/// their kind: surface styles, surface spot elevation and slope label styles, and marker styles
/// (for both the spot marker and the drainage marker).
/// </summary>
internal static class LabelStyleManager
{
    internal enum StyleType
    {
        Surface,
        SpotElevationLabel,
        SpotElevationMarker,
        DrainageElevationMarker,
        SlopeLabel
    }

    /// <summary>The style's id, made when the drawing lacks it; Null when it can be neither found nor made.</summary>
    internal static ObjectId EnsureStyleExists(CivilDocument civilDoc, string styleName, StyleType type)
    {
        if (civilDoc == null || string.IsNullOrWhiteSpace(styleName)) return ObjectId.Null;
        try
        {
            StyleCollectionBase styles = Collection(civilDoc, type);
            return styles.Contains(styleName) ? styles[styleName] : styles.Add(styleName);
        }
        catch (Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\n[LabelStyleManager] Style '{styleName}' ({type}) could not be found or made: {ex.Message}");
            return ObjectId.Null;
        }
    }

    /// <summary>
    /// Brings the five export styles into the active drawing (each made when missing), so the
    /// label passes find every one of them. No further edits of their display are made here.
    /// </summary>
    internal static void EditStyles(string surfaceStyle, string slopeLabelStyle, string spotLabelStyle, string markerStyle, string drainageMarkerStyle)
    {
        var civilDoc = CivilApplication.ActiveDocument;
        EnsureStyleExists(civilDoc, surfaceStyle, StyleType.Surface);
        EnsureStyleExists(civilDoc, slopeLabelStyle, StyleType.SlopeLabel);
        EnsureStyleExists(civilDoc, spotLabelStyle, StyleType.SpotElevationLabel);
        EnsureStyleExists(civilDoc, markerStyle, StyleType.SpotElevationMarker);
        EnsureStyleExists(civilDoc, drainageMarkerStyle, StyleType.DrainageElevationMarker);
    }

    private static StyleCollectionBase Collection(CivilDocument civilDoc, StyleType type) => type switch
    {
        StyleType.Surface => civilDoc.Styles.SurfaceStyles,
        StyleType.SpotElevationLabel => civilDoc.Styles.LabelStyles.SurfaceLabelStyles.SpotElevationLabelStyles,
        StyleType.SlopeLabel => civilDoc.Styles.LabelStyles.SurfaceLabelStyles.SlopeLabelStyles,
        _ => civilDoc.Styles.MarkerStyles
    };
}
