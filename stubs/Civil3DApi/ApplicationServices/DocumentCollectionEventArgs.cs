// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs, written for this project.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }
}
