/*
 * Backs the 2D hold-up screen shown in a WebView2 control and passes it a pre-file-check gate
 * decision. The decision is set once in the constructor and may be null by default. When the
 * control loads, the base class runs its load handling first, and then
 * PreFileCheckHoldUpHostRegistrar.TryRegister receives the control and the stored decision.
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
public class HoldUp2DViewModel : ViewModelBase, IPreFileCheckHoldUpViewModel
{
    public PreFileCheckGateDecision PreFileCheckDecision { get; }

    public HoldUp2DViewModel(PreFileCheckGateDecision preFileCheckDecision = null)
    {
        PreFileCheckDecision = preFileCheckDecision;
    }

    public override void OnLoaded(WebView2 webView)
    {
        base.OnLoaded(webView);
        // The order matters: registration waits until the base load handling has finished. The
        // decision is passed unchanged, including when it is null.
        PreFileCheckHoldUpHostRegistrar.TryRegister(webView, PreFileCheckDecision);
    }

    /// <summary>
    /// Nothing is released here beyond what the base class already disposes.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
    }
}
