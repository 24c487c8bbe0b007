/*
 * Exposes four settable drawing-content flags and a change event through COM, as a late-bound
 * IDispatch interface with a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.Contracts
{
    [ComVisible(true)]
    [Guid("16758C70-69B1-4E66-A4B9-F8242AD228DB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IFeatureLinesValidity
    {
        bool HasLayers { get; set; }
        bool HasSurfaces { get; set; }
        bool HasSites { get; set; }
        bool HasCorridors { get; set; }

        event EventHandler FeatureLinesRequirementsChange;
    }
}
