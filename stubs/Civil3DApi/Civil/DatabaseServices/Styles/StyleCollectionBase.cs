// Stand-in for Autodesk.Civil.DatabaseServices.Styles.StyleCollectionBase (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    // The styles of one kind in a drawing, by name (names compare without case).
    public abstract class StyleCollectionBase : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal StyleCollectionBase(Database database) { _database = database; }

        internal abstract StyleBase NewStyle();
        internal abstract bool IsOfKind(StyleBase style);

        private List<StyleBase> Styles => CivilDocument.Objects<StyleBase>(_database).Where(IsOfKind).ToList();

        public int Count => Styles.Count;

        public bool Contains(string name) => Styles.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(ObjectId id) => Styles.Any(s => s.ObjectId == id);

        public ObjectId this[string name] =>
            Styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new ArgumentException("No style named '" + name + "'.", nameof(name));

        public ObjectId this[int index] => Styles[index].ObjectId;

        public ObjectId Add(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A style needs a name.", nameof(name));
            if (Contains(name)) throw new ArgumentException("A style named '" + name + "' already exists.", nameof(name));
            var style = NewStyle();
            style.Name = name;
            return CivilDocument.AddObject(_database, style);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Styles.Select(s => s.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
