// Stand-in for Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices (the host's API), written for this project.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    // Property sets belong to the object they describe (they are owned by it).
    public static class PropertyDataServices
    {
        public static ObjectIdCollection GetPropertySets(DBObject dbObject) =>
            new ObjectIdCollection(dbObject.Database.AllObjects.OfType<PropertySet>()
                .Where(p => !p.IsErased && p.OwnerId == dbObject.ObjectId).OrderBy(p => p.Handle.Value).Select(p => p.ObjectId).ToArray());

        public static void AddPropertySet(DBObject dbObject, ObjectId propertySetDefinitionId)
        {
            var definition = propertySetDefinitionId.Resolve() as PropertySetDefinition
                ?? throw new ArgumentException("The id is not a property set definition.", nameof(propertySetDefinitionId));
            if (GetPropertySets(dbObject).Cast<ObjectId>().Any(id => ((PropertySet)id.Resolve()).PropertySetDefinition == propertySetDefinitionId))
                throw new ArgumentException("The object already has a property set of '" + definition.Name + "'.");
            var set = new PropertySet(definition);
            dbObject.Database.AddObject(set, dbObject.ObjectId);
        }
    }
}
