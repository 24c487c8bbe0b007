// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ObjectErasedEventArgs), written for this project.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectErasedEventArgs : EventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject, bool erased) { DBObject = dbObject; Erased = erased; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }
}
