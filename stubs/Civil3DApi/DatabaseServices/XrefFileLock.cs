// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.XrefFileLock), written for this project.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Xref drawings are not opened from files here, so a lock only records that it is held.
    public sealed class XrefFileLock : DisposableWrapper
    {
        private XrefFileLock(ObjectId xrefBlockId) { XrefBlockId = xrefBlockId; }

        internal ObjectId XrefBlockId { get; }
        internal bool IsHeld { get; private set; } = true;

        public static XrefFileLock LockFile(ObjectId xrefBlockId) => new XrefFileLock(xrefBlockId);

        public ErrorStatus ReleaseFile(bool skipSaveback, bool forceSaveback)
        {
            IsHeld = false;
            return ErrorStatus.OK;
        }
    }
}
