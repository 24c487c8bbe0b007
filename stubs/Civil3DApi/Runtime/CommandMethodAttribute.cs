// Stand-in for Autodesk.AutoCAD.Runtime.CommandMethodAttribute, written for this project.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }

        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }

        /// <summary>
        /// Unlike AutoCAD, no constructor here takes a context-menu type, help file or help topic.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }
}
