// Stand-in for Autodesk.AutoCAD.EditorInput.KeywordCollection, written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.EditorInput
{
    public class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> _keywords = new List<Keyword>();

        public int Count => _keywords.Count;

        public void Add(string globalName)
        {
            _keywords.Add(new Keyword(globalName));
        }

        internal string DisplayString => "[" + string.Join("/", _keywords.Select(k => k.GlobalName)) + "]";

        // A typed answer names a keyword by its name, or by the start of one name only.
        internal Keyword Match(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            var exact = _keywords.FirstOrDefault(k => string.Equals(k.GlobalName, input, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var byPrefix = _keywords.Where(k => k.GlobalName.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return byPrefix.Count == 1 ? byPrefix[0] : null;
        }

        public IEnumerator<Keyword> GetEnumerator() => _keywords.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
