// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ObjectEventArgs), written for this project.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; }
    }
}
