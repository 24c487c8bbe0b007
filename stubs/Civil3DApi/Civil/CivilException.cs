// Stand-in for Autodesk.Civil.CivilException (the host's API), written for this project.
using System;

namespace Autodesk.Civil
{
    public class CivilException : Exception
    {
        public CivilException(string message) : base(message) { }
    }
}
