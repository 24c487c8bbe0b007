// Stand-in for Autodesk.Civil.DatabaseServices.Surface (the host's API), written for this project.
using System;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Surface : Entity
    {
        internal override Type StyleKind => typeof(SurfaceStyle);
    }
}
