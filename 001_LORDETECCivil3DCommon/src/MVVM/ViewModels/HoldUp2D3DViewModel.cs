/*
 * Backs a hold-up screen shown in a WebView2 control and passes a pre-file-check gate decision to
 * it. The decision is fixed when the object is built and may be null, since the constructor
 * parameter defaults to null. Once the control has loaded and the base class has done its own load
 * handling, the decision goes to PreFileCheckHoldUpHostRegistrar.TryRegister together with the
 * control.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Constants;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Core.Addins;
using LORDETEC.Civil3D.Common.Core.Civil3D.Managers.Filters;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Commands.DevelopmentCommands;
using LORDETEC.Civil3D.Common.Commands.Production;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.Grading.Commands;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.GroundSurfaces;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.Plot;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.Corridors;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.Corridors.FeatureLines;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Enums;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using View = Autodesk.Civil.DatabaseServices.View;
using Common = LORDETEC.Civil3D.Common.Core.Common;
using LORDETEC.Civil3D.Common.Core.Options;
using LORDETEC.Civil3D.Common.Interfaces;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;


// ReSharper disable CheckNamespace
public class HoldUp2D3DViewModel : ViewModelBase, IPreFileCheckHoldUpViewModel
{
    public PreFileCheckGateDecision PreFileCheckDecision { get; }

    public HoldUp2D3DViewModel(PreFileCheckGateDecision preFileCheckDecision = null)
    {
        PreFileCheckDecision = preFileCheckDecision;
    }

    public override void OnLoaded(WebView2 webView)
    {
        base.OnLoaded(webView);
        // This runs after base.OnLoaded, so the base class handles the control first. The
        // registrar gets the same decision object the constructor stored, which may be null.
        PreFileCheckHoldUpHostRegistrar.TryRegister(webView, PreFileCheckDecision);
    }

    /// <summary>
    /// Cleanup is left entirely to the base class.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
    }
}
