// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.IdPair), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerTranslated)
        {
            Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerTranslated;
        }

        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        public bool IsOwnerXlated { get; }
    }
}
