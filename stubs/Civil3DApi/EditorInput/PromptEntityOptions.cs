// Stand-in for Autodesk.AutoCAD.EditorInput.PromptEntityOptions, written for this project.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<KeyValuePair<Type, bool>> _allowed = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message) : base(message) { }

        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message)
        {
            RejectMessage = message;
        }

        public void AddAllowedClass(Type type, bool match)
        {
            _allowed.Add(new KeyValuePair<Type, bool>(type, match));
        }

        // With no class added every entity is allowed; an exact match wants that very class.
        internal bool Allows(Type type)
        {
            return _allowed.Count == 0 || _allowed.Any(a => a.Value ? a.Key == type : a.Key.IsAssignableFrom(type));
        }
    }
}
