// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection), written for this project.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectIdCollection : Collection<ObjectId>, System.IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { foreach (var id in ids) Add(id); }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { foreach (var id in ids) Add(id); }

        public void CopyTo(ObjectId[] array) => CopyTo(array, 0);
        public void Dispose() { }
        /// <summary>
        /// IsDisposed stays false even after Dispose in this stub, unlike AutoCAD's disposable
        /// wrapper.
        /// </summary>
        public bool IsDisposed => false;
    }
}
