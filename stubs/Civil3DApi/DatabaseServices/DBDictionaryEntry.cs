// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }
}
