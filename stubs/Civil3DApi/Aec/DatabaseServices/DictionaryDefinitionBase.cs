// Stand-in for Autodesk.Aec.DatabaseServices.DictionaryDefinitionBase (the host's API), written for this project.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.DatabaseServices
{
    // The drawing's definitions of one kind, by name.
    public abstract class DictionaryDefinitionBase
    {
        protected DictionaryDefinitionBase(Database database) { Database = database; }

        public Database Database { get; }

        internal abstract string NameOf(DBObject definition);

        private DBObject Find(string name) => Database.AllObjects.Where(o => !o.IsErased)
            .FirstOrDefault(o => NameOf(o) is string n && string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name, Transaction transaction) => Find(name) != null;

        public ObjectId GetAt(string name) => Find(name)?.ObjectId ?? throw new ArgumentException("No definition named '" + name + "'.", nameof(name));

        public void AddNewRecord(string name, DBObject definition)
        {
            if (Has(name, null)) throw new ArgumentException("A definition named '" + name + "' already exists.", nameof(name));
            Database.AddObject(definition, Database.NamedObjectsDictionaryId);
            Rename(definition, name);
        }

        internal abstract void Rename(DBObject definition, string name);
    }
}
