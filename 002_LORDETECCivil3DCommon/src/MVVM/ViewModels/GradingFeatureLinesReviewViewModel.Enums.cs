/*
 * Declares two private enums nested in the review view model. One names the possible results of a
 * flag manager registration, and the other names the kinds of review interaction command. Being
 * private, they are usable only inside this partial class.
 */
namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Windows;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    private enum FlagManagerRegistrationOutcome
    {
        Registered,
        AlreadyRegistered,
        MissingInput,
        FlagUnavailable,
        UnsupportedObjectType,
        Faulted
    }

    private enum ReviewInteractionCommandType
    {
        Focus,
        AutoFix,
        Dismiss,
        DismissAll,
        AutoFixAll,
        UpdateIssueOrder
    }
}
