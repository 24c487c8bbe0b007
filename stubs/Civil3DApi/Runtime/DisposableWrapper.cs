// Stand-in for the host's API (Autodesk.AutoCAD.Runtime.DisposableWrapper), written for this project.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed || !CanDispose) return;
            IsDisposed = true;
            DeleteUnmanagedObject();
            GC.SuppressFinalize(this);
        }

        // Objects that live in a database are not freed by Dispose (the host closes them instead).
        internal virtual bool CanDispose => true;

        protected virtual void DeleteUnmanagedObject() { }
    }
}
