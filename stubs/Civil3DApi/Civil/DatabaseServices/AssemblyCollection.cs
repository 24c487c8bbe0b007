// Stand-in for Autodesk.Civil.DatabaseServices.AssemblyCollection (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class AssemblyCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal AssemblyCollection(Database database) { _database = database; }

        private List<Assembly> Assemblies => CivilDocument.Objects<Assembly>(_database).ToList();

        // A new assembly in model space; names are unique.
        public ObjectId Add(string assemblyName, AssemblyType type, Point3d location)
        {
            if (string.IsNullOrWhiteSpace(assemblyName)) throw new ArgumentException("An assembly needs a name.", nameof(assemblyName));
            if (Assemblies.Any(a => string.Equals(a.Name, assemblyName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("An assembly named '" + assemblyName + "' already exists.", nameof(assemblyName));
            var assembly = new Assembly(type, location);
            assembly.SetDatabaseDefaults(_database);
            assembly.Name = assemblyName;
            return CivilDocument.AddEntity(_database, assembly, _database.CurrentSpaceId);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Assemblies.Select(a => a.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
