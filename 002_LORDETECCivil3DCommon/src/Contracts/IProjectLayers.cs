/*
 * Exposes project data to COM through a late-bound IDispatch interface with a fixed GUID: five
 * settable name lists, the drawing file name, a project id and an existing-project flag.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.Contracts
{
    [ComVisible(true)]
    [Guid("A5FB7223-9D14-4C25-8A12-9B4AE63B1579")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IProjectLayers
    {
        List<string> Curves { get; set; }
        List<string> Surfaces { get; set; }
        List<string> Sites { get; set; }
        List<string> Corridors { get; set; }
        List<string> Boundaries { get; set; }
        string DwgFileName { get; set;}
        string ProjectId { get; set; }
        bool HasExistingProject { get; set; }
    }
}
