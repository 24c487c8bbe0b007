// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database) =>
            database == null ? ObjectId.Null : new ObjectId(database, database._modelSpace);
    }
}
