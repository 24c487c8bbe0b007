// Stand-in for Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions (the host's API), written for this project.
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public sealed class DictionaryPropertySetDefinitions : DictionaryDefinitionBase
    {
        public DictionaryPropertySetDefinitions(Database database) : base(database) { }

        internal override string NameOf(DBObject definition) => (definition as PropertySetDefinition)?.Name;
        internal override void Rename(DBObject definition, string name) => ((PropertySetDefinition)definition).Name = name;
    }
}
