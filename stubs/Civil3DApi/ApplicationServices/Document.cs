// Stand-in for Autodesk.AutoCAD.ApplicationServices.Document, written for this project: one open drawing with its database, editor and command state.
using System;
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Civil3DApi.Hosting;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        // Write locks held; a change to the document's database needs one (the host takes one around a modal command).
        private int _lockCount;

        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
            // DBMOD: changed since the drawing was opened or last saved.
            database.ObjectAppended += (sender, e) => IsModified = true;
            database.ObjectModified += (sender, e) => IsModified = true;
            database.ObjectErased += (sender, e) => IsModified = true;
            database.SaveComplete += (sender, e) => IsModified = false;
        }

        internal bool IsModified { get; private set; }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public Hashtable UserData { get; } = new Hashtable();
        public string Name { get; internal set; }
        public bool IsDisposed { get; internal set; }

        // The global name of the running command, empty when none runs.
        public string CommandInProgress { get; internal set; } = string.Empty;

        // Set when a prompt of the running command was cancelled.
        internal bool PromptCancelled { get; set; }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        public DocumentLock LockDocument() => LockDocument(DocumentLockMode.Write, null, null, true);

        public DocumentLock LockDocument(DocumentLockMode lockMode) => LockDocument(lockMode, null, null, true);

        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            // A read lock lets nothing change, so there is nothing to count or release.
            if (lockMode != DocumentLockMode.Write) return new DocumentLock(null);
            _lockCount++;
            return new DocumentLock(this);
        }

        internal bool IsLockedForWrite => _lockCount > 0;

        internal void Unlock()
        {
            if (_lockCount > 0) _lockCount--;
        }

        // The string is typed at the command line once the current command ends.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Application.DocumentManager.MdiActiveDocument = this;
            HostInput.Send(command);
        }

        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
    }
}
