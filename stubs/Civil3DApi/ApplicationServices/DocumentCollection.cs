// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentCollection, written for this project: the open drawings, read from and saved to JSON drawing files.
using System;
using Civil3DApi.Hosting;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private readonly Queue<Action> _applicationContextWork = new Queue<Action>();
        private Document _active;

        internal DocumentCollection() { }

        public int Count => _documents.Count;

        public bool DocumentActivationEnabled { get; set; } = true;

        // False while a command runs in a document's context.
        public bool IsApplicationContext { get; internal set; } = true;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value == _active || value == null || !_documents.Contains(value)) return;
                _active = value;
                // As in the host, the working database follows the active document.
                HostApplicationServices.WorkingDatabase = value.Database;
                // Only DocumentActivated is raised here; the host also raises events around
                // activation, such as DocumentToBeActivated and DocumentBecameCurrent, which this
                // stub does not have.
                Raise(DocumentActivated, value);
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        // Reads the drawing (a JSON drawing file) and makes it the active document.
        public Document Open(string fileName)
        {
            var database = new Database(false, true);
            database.ReadDwgFile(fileName, FileShare.Read, true, null);
            var document = new Document(database, Path.GetFullPath(fileName));
            return AddDocument(document);
        }

        private Document AddDocument(Document document)
        {
            _documents.Add(document);
            Raise(DocumentCreated, document);
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!_documents.Contains(document)) return;
            // The host follows this with DocumentDestroyed, which this stub does not have, so
            // handlers learn of a close only through DocumentToBeDestroyed.
            Raise(DocumentToBeDestroyed, document);
            _documents.Remove(document);
            document.IsDisposed = true;
            if (_active == document)
            {
                _active = null;
                if (HostApplicationServices.WorkingDatabase == document.Database) HostApplicationServices.WorkingDatabase = null;
                if (_documents.Count > 0) MdiActiveDocument = _documents[_documents.Count - 1];
            }
        }

        // As the host does, an exception a handler throws is reported and the other handlers still run.
        private void Raise(DocumentCollectionEventHandler handler, Document document)
        {
            if (handler == null) return;
            foreach (DocumentCollectionEventHandler each in handler.GetInvocationList())
            {
                try
                {
                    each(this, new DocumentCollectionEventArgs(document));
                }
                catch (System.Exception ex)
                {
                    HostInput.WriteLine(ex.GetType().FullName + ": " + ex.Message);
                }
            }
        }

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object userData)
        {
            if (IsApplicationContext)
                callback(userData);
            else
                _applicationContextWork.Enqueue(() => callback(userData));
        }

        internal void RunApplicationContextWork()
        {
            while (_applicationContextWork.Count > 0)
            {
                var work = _applicationContextWork.Dequeue();
                try
                {
                    work();
                }
                catch (System.Exception ex)
                {
                    HostInput.WriteLine(ex.GetType().FullName + ": " + ex.Message);
                }
            }
        }

        // As in the host, a document's database changes only while the document is locked for write.
        internal void AssertLockedForWrite(Database database)
        {
            foreach (var document in _documents)
                if (document.Database == database && !document.IsLockedForWrite)
                    throw new Runtime.Exception(Runtime.ErrorStatus.LockViolation);
        }

        public IEnumerator GetEnumerator() => _documents.ToArray().GetEnumerator();
    }
}
