/*
 * Maps a wizard page path to the line-work type string that the wizard page receives. It does this
 * by a case-insensitive substring match on the path.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using System;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public static class WizardLineWorkTypeResolver
{
    public const string PreFileCheck = "PRE_FILE_CHECK";

    public static string ResolveLineWorkType(string webviewPath)
    {
        if (webviewPath == null)
        {
            throw new ArgumentNullException(nameof(webviewPath));
        }

        // The checks run in this order, so a path containing both "pre-file-check" and "3d-checks"
        // resolves to PRE_FILE_CHECK.
        if (webviewPath.IndexOf("pre-file-check", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return PreFileCheck;
        }

        if (webviewPath.IndexOf("3d-checks", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "3D";
        }

        if (webviewPath.IndexOf("2d-checks", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "2D";
        }

        // A path matching none of the markers throws instead of falling back to a default type.
        throw new InvalidOperationException($"Unknown wizard path '{webviewPath}'.");
    }
}
