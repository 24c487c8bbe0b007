/*
 * Declares a view model deriving from ViewModelBase that has no fields, commands or behaviour of
 * its own beyond what the base class supplies.
 */
using System.Text.Json;
using System.Runtime.Serialization.Json;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Helpers;
using Microsoft.Web.WebView2.Wpf;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class PresetAssociationViewModel : ViewModelBase
    {
        // Minimal viewmodel for preset feature line association
        public PresetAssociationViewModel() { }
    }
}
