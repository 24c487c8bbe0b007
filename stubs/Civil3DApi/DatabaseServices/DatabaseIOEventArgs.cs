// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DatabaseIOEventArgs), written for this project.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }
}
