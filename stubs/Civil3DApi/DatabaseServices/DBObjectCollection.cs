// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DBObjectCollection), written for this project.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBObjectCollection : Collection<DBObject>, System.IDisposable
    {
        public void Dispose() { }
        public bool IsDisposed => false;
    }
}
