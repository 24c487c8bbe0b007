// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentLock, written for this project: disposing it releases the lock.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentLock : IDisposable
    {
        private Document _document;

        internal DocumentLock(Document document)
        {
            _document = document;
        }

        public void Dispose()
        {
            _document?.Unlock();
            _document = null;
        }
    }
}
