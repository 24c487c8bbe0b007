// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.TransactionManager), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TransactionManager : RXObject
    {
        private readonly List<Transaction> _stack = new List<Transaction>();

        protected internal TransactionManager(Database database) { Database = database; }

        internal Database Database { get; }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public int NumberOfActiveTransactions => _stack.Count;

        // Distinct objects open in the transactions on the stack.
        public int NumberOfOpenedObjects
        {
            get
            {
                var open = new HashSet<DBObject>();
                foreach (var tr in _stack) open.UnionWith(tr.OpenedObjects);
                return open.Count;
            }
        }

        public event EventHandler TransactionStarted;
        public event EventHandler TransactionEnded;
        public event EventHandler TransactionAborted;

        public virtual Transaction StartTransaction()
        {
            var tr = new Transaction(this) { _parent = TopTransaction };
            _stack.Add(tr);
            TransactionStarted?.Invoke(this, EventArgs.Empty);
            return tr;
        }

        // Not on the stack: it opens and closes objects by itself, as in the host.
        public virtual OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);

        public DBObject GetObject(ObjectId id, OpenMode mode) => Top().GetObject(id, mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => Top().GetObject(id, mode, openErased);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => Top().GetObject(id, mode, openErased, forceOpenOnLockedLayer);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => Top().AddNewlyCreatedDBObject(obj, add);

        // No screen here: graphics are up to date at once.
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }

        private Transaction Top() => TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);

        internal void Remove(Transaction tr, bool committing)
        {
            int index = _stack.IndexOf(tr);
            if (index < 0) return;
            if (index != _stack.Count - 1)
            {
                if (committing) throw new Runtime.Exception(ErrorStatus.NotTopTransaction);
                // Aborting an outer transaction aborts the ones inside it first.
                while (_stack.Count - 1 > index) _stack[_stack.Count - 1].Abort();
            }
            _stack.RemoveAt(_stack.Count - 1);
            (committing ? TransactionEnded : TransactionAborted)?.Invoke(this, EventArgs.Empty);
        }
    }
}
